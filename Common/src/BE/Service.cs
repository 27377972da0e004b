/*
 * Reads and changes managed-service entries in the registry under HKLM Software\ManagedServices,
 * with one subkey per service GUID. ReadServices lists those subkeys and builds each Service
 * through ReadService, which fills the private fields from the subkey's values. Setting
 * ServiceStartType writes the new mode back at once through SetStartType. Other changes are sent
 * as a message to a GUID or made by launching an executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using ManagedService;
using System.Xml.Serialization;
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	public class Service
	{
		private ServiceState state;

		private ServiceStartType startType;

		private string executable;

		private string serviceName;

		private string serviceGuid;

		public ServiceState CurrentServiceState
		{
			get
			{

				return state;
			}
		}

		public ServiceStartType ServiceStartType
		{
			get
			{

				return startType;
			}
			set
			{

				startType = value;
				// The field is assigned before SetStartType runs, because that method reads it to
				// choose the value it writes.
				SetStartType();
			}
		}

		public string Executable
		{
			get
			{

				return executable;
			}
		}

		public string ServiceName
		{
			get
			{

				return serviceName;
			}
		}

		public string ServiceGuid
		{
			get
			{

				return serviceGuid;
			}
		}

		private void SetStartType()
		{
			RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("Software\\ManagedServices\\" + serviceGuid, writable: true);
			if (registryKey == null)
			{

				return;
			}
			// Automatic is stored as 1 and Manual as 0, the same mapping ReadService reads back.
			// Any other value writes nothing, but the key is still flushed and closed.
			switch (startType)
			{
				case ServiceStartType.Automatic:

					registryKey.SetValue("StartType", 1, RegistryValueKind.DWord);
					break;
				case ServiceStartType.Manual:

					registryKey.SetValue("StartType", 0, RegistryValueKind.DWord);
					break;
			}
			registryKey.Flush();
			registryKey.Close();
		}

		public static List<Service> ReadServices()
		{
			try
			{
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("Software\\ManagedServices", writable: true);
				if (registryKey == null)
				{

					return null;
				}
				List<Service> services = new List<Service>();
				string[] subKeyNames = registryKey.GetSubKeyNames();
				registryKey.Close();
				foreach (string guid in subKeyNames)
				{

					// A subkey that fails to read adds a null entry instead of being skipped, so
					// callers must check each item as well as the list itself.
					services.Add(ReadService(guid));
				}
				return services;
			}
			catch
			{

				return null;
			}
		}

		public static Service ReadService(string guid)
		{
			RegistryKey registryKey = null;
			try
			{
				// If the subkey is missing, registryKey is null and the first GetValue throws. A
				// missing StartType defaults to 0 and so reads as Manual. Any failed cast or parse
				// below also returns null.
				registryKey = Registry.LocalMachine.OpenSubKey("Software\\ManagedServices\\" + guid);
				Service tempService = new Service();
				tempService.serviceGuid = guid;
				tempService.serviceName = (string)registryKey.GetValue("ServiceName");
				if ((int)registryKey.GetValue("StartType", 0) == 1)
				{

					tempService.startType = ServiceStartType.Automatic;
				}
				else
				{

					tempService.startType = ServiceStartType.Manual;
				}
				tempService.executable = (string)registryKey.GetValue("Executable");
				tempService.state = (ServiceState)Enum.Parse(typeof(ServiceState), (string)registryKey.GetValue("ServiceState"), ignoreCase: true);
				return tempService;
			}
			catch
			{

				return null;
			}
			finally
			{
				if (registryKey != null)
					registryKey.Close();
			}
		}

		public static void ChangeServiceState(string guid, int message)
		{
			ManagedService.ServiceMessageHelper.SendMessage(guid, message);
		}

		public static void StartService(string executable)
		{
			Process process = new Process();
			process.StartInfo = new ProcessStartInfo(executable, "");
			process.StartInfo.UseShellExecute = true;
			process.Start();
		}
	}
}
