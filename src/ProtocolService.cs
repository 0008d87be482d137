using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Web;
using System.Windows;
using System.Windows.Input;
using Core.Logger;
using Microsoft.Win32;

public abstract class ProtocolService : MarshalByRefObject, IUriHandler
{
    protected string UriSchemeName { get; }
    protected virtual string IpcChannelName { get; }

    /// <summary>
    /// Constructs the ProtocolService
    /// </summary>
    /// <param name="uriSchemeName">The name describing the protocol.</param>
    /// <param name="ipcChannelName">The name of the IPC channel used to communicate with other instances of this application.</param>
    protected ProtocolService(string uriSchemeName, string ipcChannelName = null)
    {
        this.UriSchemeName = uriSchemeName;
        // Without an explicit name, the channel is named after the runtime subclass, so each
        // derived service gets its own channel.
        this.IpcChannelName = ipcChannelName ?? this.GetType().Name;
    }

    /// <summary>
    /// Opens the IPC channel named by IpcChannelName and registers the URI scheme in the Windows Registry.
    /// Call HandleStartup after calling Register
    /// </summary>
    public virtual void Register(string exePath = null)
    {
        // Published under the type name; GetHandler builds the same object URI to reach it.
        RemotingServices.Marshal(this, this.GetType().Name);
        try
        {
            // Only processes of the current user may connect to the channel.
            IpcServerChannel channel = new IpcServerChannel(new Dictionary<string, object> { { "portName", this.IpcChannelName }, { "authorizedGroup", WindowsIdentity.GetCurrent().Name } }, null);
            ChannelServices.RegisterChannel(channel, false);
            channel.StartListening(null);
        }
        catch (RemotingException)
        {
            // another instance already listens on the channel; HandleStartup hands the URI to it
        }

        // Runs whether or not this process got the channel, so the scheme always points at the
        // current executable.
        UpdateSchemeRegistry(exePath);
    }

    /// <summary>
    /// Handles a URI sent to the application via the command line.
    /// </summary>
    public virtual void HandleStartup()
    {
        string uriString = this.GetUriFromArguments();
        if (String.IsNullOrEmpty(uriString)) return; // not started with a URI, no handling required

        this.GetHandler()?.HandleUri(uriString);
    }

    private void UpdateSchemeRegistry(string exePath = null)
    {
        // Per-user classes under HKCU need no elevation. The empty "URL Protocol" value marks the
        // key as a URL scheme, and the quoted "%1" passes the whole URI as one argument, which
        // GetUriFromArguments then finds.
        using (RegistryKey softwareKey = Registry.CurrentUser.CreateSubKey("Software"))
        using (RegistryKey classesKey =  softwareKey?.CreateSubKey("Classes"))
        using (RegistryKey schemeKey = classesKey?.CreateSubKey(UriSchemeName))
        using (RegistryKey shellKey = schemeKey?.CreateSubKey("shell"))
        using (RegistryKey openKey = shellKey?.CreateSubKey("open"))
        using (RegistryKey commandKey = openKey?.CreateSubKey("command"))
        {
            schemeKey?.SetValue("", $"URL:{this.IpcChannelName} Protocol");
            schemeKey?.SetValue("URL Protocol", "");
            commandKey?.SetValue("", "\"" + (exePath ?? Assembly.GetExecutingAssembly().Location) + "\" \"%1\"");
        }
    }

    private IUriHandler GetHandler()
    {
        try
        {
            string uri = "ipc" + Uri.SchemeDelimiter + this.IpcChannelName + "/" + this.GetType().Name;
            IUriHandler handler = (IUriHandler) Activator.GetObject(this.GetType(), uri);
            // Activator.GetObject only creates a proxy; this call forces a round trip, so an
            // unreachable server throws here and null is returned.
            TextWriter.Null.WriteLine(handler.ToString());
            return handler;
        }
        catch
        {
            // no handler found, which is to be expected for the first instance of the application
            return null;
        }
    }

    private string GetUriFromArguments()
    {
        return Environment.GetCommandLineArgs().FirstOrDefault(
            a => a.StartsWith(this.UriSchemeName + Uri.SchemeDelimiter));
    }

    /// <summary>
    /// A null lease keeps the published object alive for the life of the process instead of being
    /// disconnected when a lease expires.
    /// </summary>
    public override object InitializeLifetimeService()
    { return null; }

    protected abstract Dictionary<string, ICommand> CommandCollection { get; }
    protected abstract ICommand UnknownCommand { get; }

    /// <summary>
    /// Handle the specified URI. Invokes the command named by its host with the decoded path as argument,
    /// or the unknown command if no such command exists.
    /// </summary>
    /// <param name="uriStr">The URI to handle.</param>
    public virtual bool HandleUri(string uriStr)
    {
        try
        {
            Uri uri = new Uri(uriStr);
            string command = uri.Host;
            string arg = HttpUtility.UrlDecode(uri.PathAndQuery.TrimStart('/').TrimEnd('/'));

            LogService.Instance.Info($"Trying to handle command '{uriStr}'");
            if (CommandCollection.TryGetValue(command, out var val))
            {
                InvokeCommand(val, arg);
                return true;
            }

            // Unknown names still run the fallback command, with no argument, but report false.
            InvokeCommand(this.UnknownCommand, null);
            return false;
        }
        catch (Exception e)
        {
            LogService.Instance.Warning($"Cannot handle command '{uriStr}': {e.Message}");
            return false;
        }
    }

    private static void InvokeCommand(ICommand cmd, string arg)
    {
        if (cmd == null)
            throw new ArgumentNullException("cmd");


        // The command is queued to the UI dispatcher and runs after this returns, so its
        // exceptions never reach HandleUri's catch; CanExecute is evaluated only when it runs.
        Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                if (cmd.CanExecute(arg))
                    cmd.Execute(arg);
            }));
    }
}
