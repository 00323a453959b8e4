/*
 * Describes a screen-share source by id, name, type, window handle and bounds, and a view item
 * that pairs it with an optional thumbnail.
 */
using System.Windows.Media;

namespace LorraRex.Bean
{
	public class GroupCallScreenShareSource
	{
		public string Id { get; set; } = "";
		public string DisplayName { get; set; } = "";
		public GroupCallScreenShareSourceType Type { get; set; }
		public System.IntPtr WindowHandle { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}

	public class GroupCallScreenShareSourceViewItem
	{
		public GroupCallScreenShareSource Source { get; set; } = new GroupCallScreenShareSource();
		public ImageSource? Thumbnail { get; set; }
		/// <summary>
		/// Both are computed on each read, so they follow later changes to Source or Thumbnail.
		/// </summary>
		public string DisplayName => Source.DisplayName;
		public bool HasThumbnail => Thumbnail != null;
	}
}
