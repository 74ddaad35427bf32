/*
 * Three answers when applying to a column: overwrite, keep existing, or cancel.
 */
namespace RALSALIA.Views
{
    public enum ApplyToColumnOption
    {
        Overwrite,
        KeepExisting,
        Cancel
    }
}
