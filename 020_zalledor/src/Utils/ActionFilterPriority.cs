/*
 * Assigns integer ordering values to named action filters. Highest is -1, below the stated default
 * of 0, and the remaining values rise in gapped steps from 1 to 400.
 */
namespace zalledor.Utils
{
    public enum ActionFilterPriority
    {
        // Default priority is 0
        Highest = -1,
        IsJson = 1,
        IsAxversion = 2,

        AccountService = 4,
        AllowHttpOverride = 8,

        AxRequireHttps = 16,

        AllowReadOnlyMode = 17,
        SkipLicenseCheck = 25,
        SkipLicenseForEnterprise = 30,
        ReadOnlyModeCheck = 34,
        PrototypeLoad = 100,
        FolderLoad = 105,
        FilesystemLoad = 110,

        OrganizationLoad = 120,

        Authentication = 200,

        SubInstanceAuth = 300,
        SubInstanceOnly = 305,
        SubInstancePublisher = 310,
        SubInstanceLicenseAudit = 311,

        /// <summary>
        /// LicenseCheck sits directly after the sub-instance values 300 to 311, while
        /// SkipLicenseCheck and SkipLicenseForEnterprise sit far lower at 25 and 30.
        /// </summary>
        LicenseCheck = 312,
        
        IsPhysicalFileDownload = 350,
        
        SetupAvailable = 400
    }
}
