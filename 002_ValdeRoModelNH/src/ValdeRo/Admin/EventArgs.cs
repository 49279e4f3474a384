/*
 * Event argument types that are fixed once constructed. They carry a statement's resource name,
 * text and line number, the exception when that statement fails, or the name of a database
 * operation.
 */
namespace ValdeRo.Admin
{
    public class StatementEventArgs : EventArgs
    {
        public string ResourceName { get; private set; }
        public string Statement { get; private set; }
        public int LineNumber { get; private set; }

        public StatementEventArgs(string resourceName, string statement, int lineNum)
        {
            ResourceName = resourceName;
            Statement = statement;
            LineNumber = lineNum;
        }
    }

    public class StatementErrorEventArgs : StatementEventArgs
    {
        /// <summary>
        /// Kept next to the inherited statement details, so a handler sees both which line failed
        /// and why.
        /// </summary>
        public Exception Exception { get; private set; }

        public StatementErrorEventArgs(string resourceName, string statement, int lineNum, Exception e)
            : base(resourceName, statement, lineNum)
        {
            Exception = e;
        }
    }

    public class DbOperationEventArgs : EventArgs
    {
        public string Name { get; private set; }

        public DbOperationEventArgs(string name)
        {
            Name = name;
        }
    }
}
