/*
 * Lists the sidebar's destinations and fixes its layout sizes: width, row height, inset, corner
 * radius and tile.
 */
namespace CalneTo.App.Shell;

/// <summary>The content places the sidebar navigates between.</summary>
public enum Place
{
	Today,
	Journey,
	Protect,
	Community,
	Challenges,
	SlipTracker,
	Partner,
	Settings,
	Profile,
}

public static class SidebarMetrics
{
	public const double Width = 220;
	public const double RowHeight = 40;
	public const double Inset = 10;
	public const double Radius = 10;
	public const double Tile = 26;
}
