/*
 * Event handler signature taking the sender and a ShowBaloonArgs.
 */
namespace Launcher
{
    public delegate void ShowBaloonHandler(object sender, ShowBaloonArgs e);
}
