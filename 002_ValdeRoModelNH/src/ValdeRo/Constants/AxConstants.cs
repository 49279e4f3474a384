namespace ValdeRo.Constants
{
    /// <summary>
    /// Values shared by the server, the prototype generator and the mailer, so each side writes and
    /// reads them under the same name.
    /// </summary>
    public static class AxConstants
    {
        /// <summary>
        /// The team project format this server writes into every manifest.
        /// </summary>
        public const string TEAM_VERSION = "10.0.0.0";

        // Data protection purposes: a payload only unprotects under the purpose it was protected with.
        public const string ActionExecutionProtectionPurpose = "ActionExecution";
        public const string GetDataContentPurpose = "GetDataContent";
        public const string SessionEncryptionPurpose = "SessionEncryption";

        /// <summary>
        /// Package id of the bundle that holds only the sitemap, used when a prototype has no page.
        /// </summary>
        public static readonly Guid SITEMAP_ONLY_ID = new Guid("4135e4c6-69a3-4c48-90e7-38b84632200e");

        /// <summary>
        /// Page id of the home page every Disko document and canvas starts with.
        /// </summary>
        public static readonly Guid DISKO_HOME_ID = new Guid("ecf05bb8-b497-495f-aad6-a5b6ae67cea4");

        // Keys and values of the objects read from a saved design file package.
        public const string TypeName = "TypeName";
        public const string DesignDocument = "DesignDocument";
        public const string SavedEdition = "SavedEdition";
    }
}
