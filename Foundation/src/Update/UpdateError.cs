/*
 * Error codes for the update flow: values 1 to 4 cover missing inputs, and values from 100 up
 * reject the update file.
 */
namespace Foundation.Update
{
    public enum UpdateError
    {
        None = 0,

        Unknown = 1,
        NoUpdateInfo = 2,
        NoUpdateFile = 3,
        InvalidUpdateDirectory = 4,

        InvalidUpdateFileSize = 100,
        /// <summary>
        /// Shares the value 100 with InvalidUpdateFileSize, so at run time the two cannot be told
        /// apart.
        /// </summary>
        FileChecksumMismatch = InvalidUpdateFileSize,
        InvalidUpdateFileHash = 101,
        InvalidUpdateFileSignature = 102,
        InvalidUpdateFileProcess = 103,
        InvalidUpdateFileExitCode = 104,
    }
}
