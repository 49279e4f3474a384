/*
 * Result holders: a user's email with the hashed password bytes, and an error flag with a message.
 */
namespace ValdeRo.Admin
{
    public class UserResult
    {
        public string Email { get; set; }
        public byte[] HashedPassword { get; set; }
    }

    public class DbResult
    {
        public bool Error { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Message is left null on success.
        /// </summary>
        public static DbResult Success()
        {
            return new DbResult() { Error = false };
        }
    }
}
