/*
 * Immutable outcome of a filesystem access check. Success always carries
 * FilesystemAccessError.None and no payload, while Fail carries the given error and an optional
 * payload of any type.
 */
using ValdeRo.Model.NH;

namespace zalledor.Utils
{
    public class FilesystemAccessResult
    {
        public bool IsSuccess { get; }
        public FilesystemAccessError Error { get; }
        public object Payload {  get; }

        /// <summary>
        /// Private, so instances come only from Success and Fail, which keeps IsSuccess consistent
        /// with Error.
        /// </summary>
        private FilesystemAccessResult(bool isSuccess, FilesystemAccessError error, object? payload = null)
        {
            IsSuccess = isSuccess;
            Error = error;
            Payload = payload;
        }

        public static FilesystemAccessResult Success() =>
            new FilesystemAccessResult(true, FilesystemAccessError.None);
        public static FilesystemAccessResult Fail(FilesystemAccessError error, object payload = null) =>
            new FilesystemAccessResult(false, error, payload);
    }
}
