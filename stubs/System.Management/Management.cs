// Stand-in for WMI's System.Management, which Mono does not implement on Linux: just the members
// that src/ProcessesForm.cs calls. It answers "select * from Win32_Process" from this machine's
// process table (Name, ProcessId and the GetOwner method); any other class or method is not supported.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace System.Management
{
	public class ConnectionOptions
	{
	}

	public class ManagementScope
	{
		public ManagementScope(string path, ConnectionOptions options)
		{
		}
	}

	public class ObjectQuery
	{
		public ObjectQuery(string queryString)
		{
			QueryString = queryString;
		}

		internal string QueryString { get; }
	}

	public class ManagementObjectSearcher
	{
		private readonly ObjectQuery m_Query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			m_Query = query;
		}

		public ManagementObjectCollection Get()
		{
			string[] words = m_Query.QueryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length != 4 || !string.Equals(words[3], "Win32_Process", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("Only 'select * from Win32_Process' is answered: " + m_Query.QueryString);

			// User names by uid, from the system's user list; the first entry of a uid counts.
			var users = new Dictionary<string, string>();
			foreach (string line in File.ReadAllLines("/etc/passwd"))
			{
				string[] fields = line.Split(':');
				if (fields.Length > 2 && !users.ContainsKey(fields[2]))
					users[fields[2]] = fields[0];
			}

			var objects = new List<ManagementObject>();
			foreach (Process process in Process.GetProcesses())
			{
				try
				{
					// Throws for a kernel thread (no executable) or one whose executable can't be read.
					File.OpenRead("/proc/" + process.Id + "/exe").Dispose();
					string uid = null;
					foreach (string line in File.ReadAllLines("/proc/" + process.Id + "/status"))
						if (line.StartsWith("Uid:"))
							uid = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[1];
					string owner;
					if (!users.TryGetValue(uid, out owner))
						owner = uid;
					objects.Add(new ManagementObject(process.MainModule.ModuleName, (uint)process.Id, owner));
				}
				catch
				{
					// Gone since the listing, or without an executable that can be read: left out.
				}
			}
			return new ManagementObjectCollection(objects);
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> m_Objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			m_Objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return m_Objects.GetEnumerator();
		}
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();

		private readonly string m_Owner;

		internal ManagementObject(string name, uint processId, string owner)
		{
			m_Owner = owner;
			m_Properties["Name"] = name;
			m_Properties["ProcessId"] = processId;
		}

		public object this[string propertyName]
		{
			get { return m_Properties[propertyName]; }
		}

		// GetOwner puts the user who owns the process (its real uid as listed, named through
		// /etc/passwd) in the first slot and the machine's name in the second.
		public object InvokeMethod(string methodName, object[] args)
		{
			if (methodName != "GetOwner")
				throw new NotSupportedException("Only GetOwner is answered: " + methodName);
			args[0] = m_Owner;
			args[1] = Environment.MachineName;
			return 0u;
		}
	}
}
