namespace zalledor.Controllers
{
    /// <summary>
    /// Two values sent together to the desktop client in a versions response payload.
    /// </summary>
    public class AxPair<TFirst, TSecond>
    {
        public AxPair()
        {
        }

        public AxPair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; set; }
        public TSecond Second { get; set; }
    }
}
