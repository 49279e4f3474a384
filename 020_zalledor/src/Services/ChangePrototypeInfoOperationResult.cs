namespace zalledor.Services
{
    /// <summary>
    /// Results of performing change prototype info operation
    /// </summary>
    public class ChangePrototypeInfoOperationResult
    {
        /// <summary>
        /// The object to be returned in the HTTP response.
        /// </summary>
        public required object ResponseObject { get; set; }

        /// <summary>
        /// Errors while handling the operation.
        /// </summary>
        public List<string>? Errors { get; set; }
    }
}
