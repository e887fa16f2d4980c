/*
 * Plain data holders for a room and function view of a project: rooms, functions, actions,
 * communication objects and the associations linking them. Links go through string ids
 * (Action.roomId and functionId, AssociationPP.actionId and communicationObjectId), not object
 * references.
 */
using System;
using System.Collections;

namespace MELMENEX.rcp.PlugInCommunication.PP
{
	public enum ProjectType {standard, repeater, domain}
	public enum RoomView {room, func, roomFunc, funcRoom, defaultView};

	public class Action : System.Object
	{
		/// <summary>
		/// Constructors set nothing, so strings and ArrayLists start as null, numbers as zero and
		/// flags as false, and roomIds or functionIds must be created before anything is added.
		/// </summary>
		public Action() : base()
		{
			//does nothing
        }

		public string	id;
		public string	roomId;
		public string	functionId;
		public string	name;
		public int		groupAddress;
		public int		displayOrder;
		public int		objectType;
		public bool		central;
	}

	public class Function : System.Object
	{
		public Function() : base()
		{
			//does nothing
        }

		public string	id;
		public string	name;
		public int		number;
		public int		displayOrder;
		public bool		central;
		public ArrayList roomIds;
	}

	public class Room : System.Object
	{
		public Room() : base()
		{
			//does nothing
		}

		public string	id;
		public string	name;
		public int		number;
		public int		displayOrder;
		public ArrayList functionIds;
	}

	public class AssociationPP : System.Object
	{
		public AssociationPP()
		{
			//does nothing
		}

		public string	actionId;
		public string	communicationObjectId;
		public bool		groupSpeaker;
		public bool		send;
		public int		displayOrder;
	}

	public class CommunicationObjectPP : System.Object
	{
		public CommunicationObjectPP()
		{
			//does nothing
		}

		public string	id;
		public string	name;
		public int		displayOrder;
		public string	channelId;
		public bool		singleAssociations;
		public bool		canSend;
		public bool		canReceive;
		public int		type;
		public bool		visible;
		public int		position;
		public uint		size;
		public int		ramptr;
		public byte		objectMemoryLocation;
	}
}
