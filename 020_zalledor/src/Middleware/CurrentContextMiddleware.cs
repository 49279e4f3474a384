/*
 * Middleware that initializes the per-request Current object, injected into InvokeAsync, and
 * awaits it before any later middleware runs, so downstream code sees it ready.
 */
using System.Threading.Tasks;
using zalledor.Infrastructure;
using Microsoft.AspNetCore.Http;

namespace zalledor.Middleware
{
	public class CurrentContextMiddleware
	{
		private readonly RequestDelegate _Next;

		public CurrentContextMiddleware(RequestDelegate next)
		{
			_Next = next;
		}

		public async Task InvokeAsync(HttpContext context, Current current)
		{
			await current.Initialize();

			await _Next(context);
		}
	}
}
