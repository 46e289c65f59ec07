/*
 * Names attachment kinds, bullet states, item kinds and sort orders; AttachmentType.None is -1.
 */
namespace ObveTro {
	public enum AttachmentType { 
		None = -1, 
		Native = 0, 
		File = 1, 
		Link = 2 
	}
	
	public enum BulletType { 
		Simple = 0, 
		OpenParent = 1, 
		ClosedParent = 2 
	}
	
	public enum ItemType { itemType=0, fileType }
	
	public enum SortOption { 
		AZ = 0, 
		Newest = 1, 
		Recent = 2 
	}
}
