/*
 * Contract for launching an update file, optionally blocking until it exits.
 */
namespace Foundation.Update
{
    internal interface IUpdateFileExecutor
    {
        void RunUpdate(string updateFileName, bool waitForExit);
    }
}
