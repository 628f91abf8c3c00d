/*
 * Base class for output controls. It holds a brightness scale and a color that are static, so all
 * instances share them; each setter raises a static event so every control can react.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace Supertitle
{
	public abstract class OutputControl : UserControl
	{
		public delegate void BrightnessScaleChanged();
		public static event BrightnessScaleChanged brightnessScaleChanged;

		/// <summary>
		/// Starts at 1, until the setter is used.
		/// </summary>
		private static float _brightnessScale = 1;
		public CueEntry cueEntry { get; set; }

		public static float brightnessScale
		{
			get
			{
				return _brightnessScale;
			}
			set
			{
				_brightnessScale = value;
				if (brightnessScaleChanged != null)
				{
					brightnessScaleChanged();
				}
			}
		}

		public delegate void ColorChanged();
		public static event ColorChanged colorChanged;
		/// <summary>
		/// Starts as null, so no color is set until one is assigned.
		/// </summary>
		private static Color? _color = null;

		public static Color? color
		{
			get
			{
				return _color;
			}
			set
			{
				_color = value;
				if (colorChanged != null)
				{
					colorChanged();
				}
			}
		}

		/// <summary>
		/// Does nothing here; derived controls can override it.
		/// </summary>
		public virtual void updateSettings()
		{
		}
	}
}
