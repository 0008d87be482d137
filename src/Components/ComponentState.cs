/*
 * Stages of a component's download; StateToTaskbarConverter maps five of them onto taskbar
 * progress states.
 */
using System;

namespace Launcher.Components
{
    public enum ComponentState
    {
        Undefined,
        Requesting = 10,
        [Obsolete]
        AllocatingSpace = 15,
        Waiting = 20,
        Downloading = 30,
        [Obsolete]
        Validating = 40,
        Ready = 50,
        Error = 100,
        Suspended = 200
    }
}
