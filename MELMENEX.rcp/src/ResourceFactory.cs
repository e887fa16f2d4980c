/*
 * Lazily builds one ResourceManager for the embedded resource set
 * "ResourceFactory.Resources.RCPText" in the executing assembly and hands it out through a static
 * property.
 */
using System;
using System.Resources;
using System.Reflection;

namespace MELMENEX.rcp
{
	public class ResourceFactory
	{
		static private ResourceManager _rm;

		public ResourceFactory()
		{
            
		}
		private static string ResourceName
		{
			get
			{
				return "ResourceFactory.Resources.RCPText";
			}
		}
		public static ResourceManager RManager
		{
			get
			{
				// _rm is created on the first read and reused afterwards.
				if (_rm == null)
				{
					try
					{
						_rm = new ResourceManager(ResourceName,System.Reflection.Assembly.GetExecutingAssembly());
					}
					catch(MissingManifestResourceException mex)
					{
						throw new MissingManifestResourceException(mex.Message, mex.InnerException);
					}
					catch(ArgumentNullException paramNullEx)
					{
						throw new ArgumentNullException(paramNullEx.ParamName, paramNullEx.Message);
					}
				}
				return _rm;
			}
		}
	}
}
