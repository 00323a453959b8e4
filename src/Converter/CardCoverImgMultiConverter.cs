/*
 * Builds a background brush from two bound strings: an image file path and a bubble color code.
 * With a path, it samples pixels along the image's borders, counts each color by name and turns
 * the most frequent one into a translucent color; without one, it maps the code through GetColor.
 * Every failure falls back to an opaque white brush.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Media;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows;

namespace LorraRex.Converter
{
	public class CardCoverImgMultiConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
		{
			System.Windows.Media.Color color = System.Windows.Media.Color.FromRgb(byte.MaxValue, byte.MaxValue, byte.MaxValue);
			try
			{
				// Non-string values are treated like null, so only strings take part.
				string filePath = (values[0] == null) ? null : ((values[0] is string) ? ((string)values[0]) : null);
				string bubbleColorText = (values[1] == null) ? null : ((values[1] is string) ? ((string)values[1]) : null);
				bool hasImage = !(filePath == "") && filePath != null;
				if (hasImage)
				{
					Dictionary<int, int> rgbCounts = new Dictionary<int, int>();
					Dictionary<string, int> colorCounts = new Dictionary<string, int>();
					using FileStream stream = File.OpenRead(filePath);
					using Bitmap bitmap = (Bitmap)Image.FromStream(stream);
					// The sampled band is at most 50 pixels, clipped to the image size. For a
					// 100x100 image the first pass counts rows 0-24 and 76-99 across all columns.
					int sampleWidth = (bitmap.Width < 50) ? bitmap.Width : 50;
					int sampleHeight = (bitmap.Height < 50) ? bitmap.Height : 50;
					for (int i = 0; i < bitmap.Width; i++)
					{
						for (int j = 0; j < sampleHeight / 2; j++)
						{
							this.ColorExists2(colorCounts, bitmap.GetPixel(i, j).Name);
						}
						for (int k = bitmap.Height - 1; k > bitmap.Height - sampleHeight / 2; k--)
						{
							this.ColorExists2(colorCounts, bitmap.GetPixel(i, k).Name);
						}
					}
					// The second pass covers the side columns on the remaining rows; for the
					// 100x100 example that is columns 0-24 and 76-99 on rows 49-74.
					for (int l = sampleHeight - 1; l < bitmap.Height - sampleHeight / 2; l++)
					{
						for (int m = 0; m < sampleWidth / 2; m++)
						{
							this.ColorExists2(colorCounts, bitmap.GetPixel(m, l).Name);
						}
						for (int n = bitmap.Width - 1; n > bitmap.Width - sampleWidth / 2; n--)
						{
							this.ColorExists2(colorCounts, bitmap.GetPixel(n, l).Name);
						}
					}
					// Orders the counts descending and takes the first key; with no counts this is
					// null and the Length access below throws, giving white.
					string dominantColor = (from x in (from p in colorCounts
					orderby p.Value descending
					select p).Select(delegate(KeyValuePair<string, int> p)
					{
						return p.Key;
					})
					select x).FirstOrDefault<string>();
					// An unnamed System.Drawing color's Name is its ARGB value in hex without
					// leading zeros, so eight characters hold alpha, then red, green and blue.
					// Example: "ff3366cc" yields R 51, G 102, B 204 at alpha 60 of 255; a shorter
					// name gives white.
					bool isShortName = dominantColor.Length < 8;
					if (isShortName)
					{
						color = System.Windows.Media.Color.FromRgb(byte.MaxValue, byte.MaxValue, byte.MaxValue);
					}
					else
					{
						byte r = byte.Parse(dominantColor.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
						byte g = byte.Parse(dominantColor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
						byte b = byte.Parse(dominantColor.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
						color = System.Windows.Media.Color.FromArgb(60, r, g, b);
					}
				}
				else
				{
					// A null text passes this check and makes int.Parse throw, ending in the white
					// fallback; "0" or empty keeps white.
					bool hasBubbleColor = bubbleColorText != "" && bubbleColorText != "0";
					if (hasBubbleColor)
					{
						color = this.GetColor(int.Parse(bubbleColorText));
					}
				}
				return new SolidColorBrush(color);
			}
			catch (Exception)
			{
			}
			// The color is only reassigned after parsing succeeds, so a failed file open, image
			// load or parse returns white.
			return new SolidColorBrush(color);
		}

		/// <summary>
		/// Codes 1 to 19 map to fixed opaque colors; any other code gives white.
		/// </summary>
		private global::System.Windows.Media.Color GetColor(int msgBubbleColor)
		{
			switch (msgBubbleColor)
			{
			case 1:
				return System.Windows.Media.Color.FromRgb(byte.MaxValue, 161, 161);
			case 2:
				return System.Windows.Media.Color.FromRgb(254, 193, 148);
			case 3:
				return System.Windows.Media.Color.FromRgb(byte.MaxValue, 88, 152);
			case 4:
				return System.Windows.Media.Color.FromRgb(byte.MaxValue, 177, 207);
			case 5:
				return System.Windows.Media.Color.FromRgb(byte.MaxValue, 153, 0);
			case 6:
				return System.Windows.Media.Color.FromRgb(byte.MaxValue, 222, 51);
			case 7:
				return System.Windows.Media.Color.FromRgb(byte.MaxValue, 199, 0);
			case 8:
				return System.Windows.Media.Color.FromRgb(201, byte.MaxValue, 51);
			case 9:
				return System.Windows.Media.Color.FromRgb(158, byte.MaxValue, 0);
			case 10:
				return System.Windows.Media.Color.FromRgb(159, byte.MaxValue, 128);
			case 11:
				return System.Windows.Media.Color.FromRgb(0, 215, 128);
			case 12:
				return System.Windows.Media.Color.FromRgb(52, 183, byte.MaxValue);
			case 13:
				return System.Windows.Media.Color.FromRgb(99, 223, 254);
			case 14:
				return System.Windows.Media.Color.FromRgb(191, 201, byte.MaxValue);
			case 15:
				return System.Windows.Media.Color.FromRgb(180, 205, byte.MaxValue);
			case 16:
				return System.Windows.Media.Color.FromRgb(214, 204, byte.MaxValue);
			case 17:
				return System.Windows.Media.Color.FromRgb(154, 128, byte.MaxValue);
			case 18:
				return System.Windows.Media.Color.FromRgb(byte.MaxValue, 137, 52);
			case 19:
				return System.Windows.Media.Color.FromRgb(236, 239, byte.MaxValue);
			default:
				return System.Windows.Media.Color.FromRgb(byte.MaxValue, byte.MaxValue, byte.MaxValue);
			}
		}

		/// <summary>
		/// Counts occurrences per int key: a new key starts at 1 and a key already seen is
		/// incremented.
		/// </summary>
		private void ColorExists(Dictionary<int, int> list, int rgb)
		{
			bool isNew = !list.ContainsKey(rgb);
			if (isNew)
			{
				list.Add(rgb, 1);
			}
			else
			{
				list[rgb]++;
			}
		}

		/// <summary>
		/// Same counting as ColorExists, keyed by the color's name string.
		/// </summary>
		private void ColorExists2(Dictionary<string, int> list, string xCol)
		{
			bool isNew = !list.ContainsKey(xCol);
			if (isNew)
			{
				list.Add(xCol, 1);
			}
			else
			{
				list[xCol]++;
			}
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, global::System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
