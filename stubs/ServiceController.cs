// Stand-in for the Windows Service Control Manager, which these machines lack (Mono's
// ServiceController throws NotImplementedException on Linux). Only what Main uses is here.
// A service is kept where Windows keeps it, in the registry: the string value "Status" under
// HKLM\SYSTEM\CurrentControlSet\Services\<name> holds the name of its state.
using Microsoft.Win32;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private readonly String serviceName;

        public ServiceController(String name)
        {
            serviceName = name;
        }

        private String KeyName
        {
            get { return @"SYSTEM\CurrentControlSet\Services\" + serviceName; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(KeyName);
                if (serviceKey == null)
                {
                    throw new InvalidOperationException(String.Format("Service {0} was not found on computer '.'.", serviceName));
                }
                object statusValue = serviceKey.GetValue("Status", String.Empty);
                serviceKey.Close();
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), statusValue.ToString());
            }
        }

        public void Stop()
        {
            RegistryKey serviceKey = Registry.LocalMachine.CreateSubKey(KeyName);
            serviceKey.SetValue("Status", ServiceControllerStatus.Stopped.ToString());
            serviceKey.Close();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void Close()
        {
            // Nothing to release
        }
    }
}
