using System;
using System.Collections;
using System.Data.SqlTypes;
using System.IO;
using System.Xml.Serialization;

namespace MELMENEX.rcp.RCPData
{
	/// <summary>
	/// The device blob: the host version that last wrote it and the device's actions, kept as XML.
	/// </summary>
	public class InnerProject
	{
		public string host;
		public MELMENEX.rcp.PlugInCommunication.PP.Action[] actions;

		private static Hashtable actualIndex;
		private static Hashtable actualNames;

		/// <summary>
		/// In update mode the index maps group address -> sub group id, otherwise sub group id
		/// (lower case) -> group address; the names are keyed the same way.
		/// </summary>
		public static void SetActualActions(Hashtable index, Hashtable names)
		{
			actualIndex = index;
			actualNames = names;
		}

		public static SqlBinary GetUpdatedBlob(string host, SqlBinary blob)
		{
			if (blob.IsNull)
			{
				return SqlBinary.Null;
			}

			InnerProject project = Read(blob.Value);
			project.host = host;
			if (project.actions != null && actualIndex != null)
			{
				foreach (MELMENEX.rcp.PlugInCommunication.PP.Action action in project.actions)
				{
					if (actualIndex.ContainsKey(action.groupAddress))
					{
						action.id = actualIndex[action.groupAddress].ToString().ToLower();
						action.name = ActualName(action.groupAddress);
					}
					else if (action.id != null && actualIndex.ContainsKey(action.id.ToLower()))
					{
						string key = action.id.ToLower();
						action.groupAddress = Convert.ToInt32(actualIndex[key]);
						action.name = ActualName(key);
					}
				}
			}

			MemoryStream stream = new MemoryStream();
			new XmlSerializer(typeof(InnerProject)).Serialize(stream, project);
			return new SqlBinary(stream.ToArray());
		}

		internal static InnerProject Read(byte[] blob)
		{
			return (InnerProject)new XmlSerializer(typeof(InnerProject)).Deserialize(new MemoryStream(blob));
		}

		private static string ActualName(object key)
		{
			return actualNames == null ? null : (string)actualNames[key];
		}
	}
}
