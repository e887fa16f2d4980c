/*
 * Plain data holders for a group address hierarchy, device parameters, communication objects and
 * the associations between them, with public fields and no logic beyond ordering. Main, middle and
 * sub groups each sort by their address field, so calling Sort on an ArrayList of them orders it
 * by address. Parents hold children in untyped ArrayLists (middleGroups, subGroups), while
 * children keep an integer parent id. Association ties a sub group id to a communication object
 * id, and DevParameter carries its value in long, double and string forms next to a nested
 * PARAMINFO.
 */
using System;
using System.Collections;

namespace MELMENEX.rcp.PlugInCommunication.ETS
{
	public enum MediumType {MT_TP=0, MT_PL=1, MT_RF=2, MT_TP0=3, MT_PL132=4}


	public class SubGroup : IComparable
	{
		/// <summary>
		/// Typed object rather than int, like Association.lSubGroupId, so both can hold the same
		/// key whatever its runtime type.
		/// </summary>
		public object			id;
		public int				middleGroupId;
		public int				address;
		public string			name;
		public string			description;
		public short			type;
		public bool				passThrough;
		public bool				central;
		public bool HasAssociations;
		public int				groupAddress;
		public short			objectSize;
		public bool				linkToExternalObject;
		public Guid guid;

		/// <summary>
		/// Returns the address difference: addresses 3 and 5 give 3 - 5 = -2, so 3 sorts first, and
		/// equal addresses give 0.
		/// </summary>
		int IComparable.CompareTo(object o)
		{
			// A null argument also fails this type test, so comparing with null throws rather than
			// returning a value.
			if (!(o is SubGroup))
			{
				throw new ArgumentException("Objekt 'o' muss vom Typ 'SubGroup' sein");
			}

			return this.address - ((SubGroup)o).address;
		}
	}


	public class MiddleGroup : IComparable
	{
		public int			id;
		public int			mainGroupId;
		public int			address;
		public string		name;
		public string		description;
		public bool			passThrough;
		/// <summary>
		/// Holds untyped elements, so Sort on this list calls each element's CompareTo and throws
		/// ArgumentException if any element is not the same group type as the others.
		/// </summary>
		public ArrayList	subGroups;
		public Guid guid;
		int IComparable.CompareTo(object o)
		{
			if (!(o is MiddleGroup))
			{
				throw new ArgumentException("Objekt 'o' muss vom Typ 'MiddleGroup' sein");
			}

			return this.address - ((MiddleGroup)o).address;
		}
	}


	public class MainGroup : IComparable
	{
		public int			id;
		public int			address;
		public string		name;
		public string		description;
		public bool			passThrough;
		/// <summary>
		/// Same rule as subGroups: sorting needs every element to be a MiddleGroup, and the order
		/// comes from the address field.
		/// </summary>
		public ArrayList	middleGroups;
		public Guid guid;
		int IComparable.CompareTo(object o)
		{
			if (!(o is MainGroup))
			{
				throw new ArgumentException("Objekt 'o' muss vom Typ 'MainGroup' sein");
			}

			return this.address - ((MainGroup)o).address;
		}
	}

	
	public class Parameter
	{
		public string	Name;
		public object   Value;
	}


	public class DevParameter
	{
		//basic attributes
		public int		lDeviceParameterId;
		public bool		bParameterVisible;
		public int		lParameterValueLong;
		public double	dParameterValueDouble;
		public string	strParameterValueString;
		public int		lParameterId;
		public short	sDeviceParameterNumber;
		public short	sProgramType;
		//auxiliary attributes
		public object	oValue;
		public bool		bValueIsValid;
		//cascading attributes
		public PARAMINFO ParamInfo;
	}


	public class PARAMINFO
	{
		public int		lDisplayOrder;
		public short	eAccessRightsHigh;
		public string	strName;
		public string	strDescription;
		public int		lParameterDefaultLong;
		public double	dParameterDefaultDouble;
		public string	strParameterDefaultString;
		public int		lParentParmValue;
		public short	sParameterSize;
		public string	strParameterFunction;
		public int		lParameterAddress;
		public short	sParameterBitOffset;
		public string	strParameterLabel;
		public int		lContextId;
		public short	sPatchAlways;
		public short	sAddressSpace;
		public short	sEibObjectRef;
		public int		lEibPropertyId;
		public object	oDefaultValue;
		public short	sBaseType;
		public bool		bIsReadOnly;
		public string	strUIHint;
		public short	sSinzeInBits;
		public int		lMinValue;
		public int		lMaxValue;
	}

	
	public class DeviceCommObject
	{
		public int		lDeviceCommObjectId;
		public string	strObjectName;
		public string	strCommObjectFunction;
		public string	strObjectDescription;
		public bool		bVisible;
		public short	sObjectPriority;
		public bool		bObjectReadEnabled;
		public bool		bObjectWriteEnabled;
		public bool		bCommunicationEnabled;
		public bool		bTransmmisionEnabled;
		public bool		bObjectUpdateEnabled;
		public short	sObjectType;
		public short	sCommObjectNumber;
		public int		lObjectDisplayOrder;
		public int		lParentParameterValue;
		public short	sEibDataTypeCode;
		public short	sEibDataSubTypeCode;
		public string	strObjectSubgroupText;
		public string	strObjectSubgroupText2;
		public short	sEibDataId;
		public short	sEibDataType;
		public short	sEibDataLengthInBit;
		public short	sEibDataSubTypeId;
		public bool		bAllowedForCommObjects;
	}

	
	public class Association
	{
		/// <summary>
		/// Declared as object to match SubGroup.id, while lDeviceCommObjectId is an int matching
		/// DeviceCommObject.lDeviceCommObjectId.
		/// </summary>
		public object	lSubGroupId;
		public int		lDeviceCommObjectId;
		public bool		bSend;
		public bool		bAcknowledge;
		public int		lSubGroupToObjectId;
		public short	objectSize;
	}
}
