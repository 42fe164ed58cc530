namespace Rennedex.PowerTools.Components.Tools;

public enum ImageLibrarySelectionMode { Single, Multi }

public enum ImageLibraryViewMode { Grid, List }

/// <summary>The thumbnail size; its lower-case name is a CSS class of the library.</summary>
public enum ImageLibraryThumbnailSize { Small, Medium, Big }

public enum ImageLibrarySortOrder { NameAsc, NameDesc, DateNewest, DateOldest, SizeSmallest, SizeLargest }
