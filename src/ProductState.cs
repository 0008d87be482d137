/*
 * Product states; the pause-reason converter checks Installing and Validating.
 */
namespace Launcher
{
    public enum ProductState
    {
        None,
        UpdateFound,
        Loading,
        Installing,
        Suspended,
        Ready,
        Deleting,
        Validating
    }
}
