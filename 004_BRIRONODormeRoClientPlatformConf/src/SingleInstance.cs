using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// An application that takes the command line of a later start of itself.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Lets one instance of the application run per user: the first start holds a named mutex and
    /// listens on an IPC channel; a later start hands its command line over that channel and ends.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string ServiceName = "SingleInstanceApplicationService";

        private static Mutex singleInstanceMutex;
        private static IpcServerChannel channel;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string channelName = uniqueName + Environment.UserName;
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, channelName, out firstInstance);

            if (firstInstance)
            {
                channel = new IpcServerChannel(channelName, channelName);
                ChannelServices.RegisterChannel(channel, true);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteService), ServiceName, WellKnownObjectMode.Singleton);
            }
            else
            {
                var client = new IpcClientChannel();
                ChannelServices.RegisterChannel(client, true);
                var service = (RemoteService)RemotingServices.Connect(typeof(RemoteService), "ipc://" + channelName + "/" + ServiceName);
                service.InvokeFirstInstance(Environment.GetCommandLineArgs());
            }

            return firstInstance;
        }

        public static void Cleanup()
        {
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
                channel = null;
            }

            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        /// <summary>
        /// Runs in the first instance: hands the arguments to the application on its UI thread and
        /// brings its window to the front when the application asks for it.
        /// </summary>
        private class RemoteService : MarshalByRefObject
        {
            public void InvokeFirstInstance(IList<string> args)
            {
                var app = Application.Current as TApplication;
                if (app != null)
                {
                    app.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // True asks for the first instance's window to be brought to the front.
                        if (app.SignalExternalCommandLineArgs(args) && app.MainWindow != null)
                        {
                            if (app.MainWindow.WindowState == WindowState.Minimized)
                                app.MainWindow.WindowState = WindowState.Normal;
                            app.MainWindow.Activate();
                        }
                    }));
                }
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }
        }
    }
}
