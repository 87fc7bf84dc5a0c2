/*
 * Defines XML-serializable instance settings and a list of them. The copy constructor copies the
 * name, and a null source leaves InstanceName null rather than empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace D2_Service
{
	[XmlRoot("Instance")]
	public class InstanceSettings
	{
		public string InstanceName { get; set; }

		public InstanceSettings()
		{
			InstanceName = string.Empty;
		}

		public InstanceSettings(InstanceSettings obj)
		{
			if(obj != null)
			{
				InstanceName = obj.InstanceName;
			}
		}
	}

	[XmlRoot("Instances")]
	public class InstanceList : List<InstanceSettings>
	{
		public InstanceList() : base() {}
	}
}
