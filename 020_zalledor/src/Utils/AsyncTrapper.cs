/*
 * Wraps an async teardown delegate so that an await using block awaits it when the scope ends.
 */
using System;
using System.Threading.Tasks;


namespace zalledor.Utils
{
  public class AsyncTrapper : IAsyncDisposable
  {
    Func<Task> TearDown;

    public AsyncTrapper(Func<Task> tearDown)
    {
      TearDown = tearDown;
    }


    public async ValueTask DisposeAsync()
    {
      await TearDown();
    }   
  }
}
