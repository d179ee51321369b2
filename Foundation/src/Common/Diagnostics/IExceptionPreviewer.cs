namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// Looks at an exception before it is reported.
    /// </summary>
    public interface IExceptionPreviewer
    {
        void PreviewException(PreviewExceptionEventArgs e);
    }
}
