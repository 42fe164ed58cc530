namespace Rennedex.PowerTools.Components.Tools;

/// <summary>Which device RennedexAppFramework lays out for: AutoByWidth follows the breakpoints, the others fix it.</summary>
public enum RennedexAppFrameworkDeviceMode { AutoByWidth, Desktop, Tablet, Mobile }

public enum RennedexAppFrameworkDesktopLayout { LeftMenu, TopMenu, HeaderWithLeftMenuBelow, HeaderWithTopMenu, NoMenu }

public enum RennedexAppFrameworkTabletLayout { Hamburger, LeftMenu, TopMenu, NoMenu }

public enum RennedexAppFrameworkMobileLayout { Hamburger, BottomIcons, NoMenu }

/// <summary>How the shell shows its menu for the active layout.</summary>
public enum RennedexAppFrameworkMenuVariant { Sidebar, TopStrip, Drawer, BottomBar, None }
