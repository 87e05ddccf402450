using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Harbor.Views;

/// <summary>
/// The running-dock preview. Icon magnification follows the pointer and is animated
/// with a critically damped spring per slot.
///
/// Each slot's velocity is kept between frames and across animation restarts.
///
/// The integrator uses many fixed steps per frame, which keeps the spring accurate -
/// and stable - at 60 or 120 Hz.
/// </summary>
public sealed class DockPreview : Canvas
{
	private const double Stiffness = 2200;

	private readonly List<Slot> _slots = [];
	private readonly Border _bar = new();
	private readonly Stopwatch _clock = Stopwatch.StartNew();
	private TimeSpan _last;
	private bool _rendering;
	private double _iconSize = 48;
	private double _magnification = 1.8;
	private double _scale = 1;

	public DockPreview()
	{
		ClipToBounds = true;
		// A transparent background lets the whole canvas receive mouse events. The images
		// themselves are not hit-testable.
		Background = Brushes.Transparent;

		_bar.CornerRadius = new CornerRadius(16);
		_bar.BorderThickness = new Thickness(1);
		_bar.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Direction = 270, Opacity = 0.25 };
		Children.Add(_bar);

		MouseMove += (_, _) => Start();
		MouseLeave += (_, _) => Start();
		SizeChanged += (_, _) => Relayout();
	}

	/// <summary>Sets the live app icons.</summary>
	public void SetIcons(IReadOnlyList<ImageSource> icons)
	{
		foreach (var slot in _slots)
		{
			Children.Remove(slot.Image);
		}

		_slots.Clear();
		foreach (var source in icons)
		{
			var image = new Image { Source = source, IsHitTestVisible = false };
			RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
			image.Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1.5, Direction = 270, Opacity = 0.22 };
			Children.Add(image);
			_slots.Add(new Slot { Image = image });
		}

		Relayout();
	}

	public void SetMetrics(double iconSize, double magnification, bool dark)
	{
		_iconSize = iconSize;
		_magnification = magnification;
		_bar.Background = new SolidColorBrush(dark
			? Color.FromArgb(176, 44, 44, 46)
			: Color.FromArgb(184, 248, 248, 250));
		_bar.BorderBrush = new SolidColorBrush(dark
			? Color.FromArgb(64, 255, 255, 255)
			: Color.FromArgb(160, 255, 255, 255));
		Relayout();
	}

	private double Gap => BaseSize * 0.12;
	private double Pad => BaseSize * 0.2;
	private double BaseSize => _iconSize * _scale;

	private void Relayout()
	{
		if (ActualWidth <= 0 || _slots.Count == 0)
		{
			return;
		}

		// Scale the whole dock down if it will not fit.
		var natural = _slots.Count * (_iconSize * 1.12)
						+ _iconSize * (_magnification - 1) * 2.6 + 48;
		// With 10 icons of 48 and magnification 1.8, the natural width is 537.6 + 99.84 + 48 =
		// 685.44. A 500-wide canvas gives a scale of about 0.694.
		_scale = Math.Min(1, (ActualWidth - 24) / natural);

		foreach (var slot in _slots)
		{
			slot.Size = BaseSize;
			// Any relayout snaps every slot to rest and drops its momentum.
			slot.Velocity = 0;
		}

		Position();
	}

	/// <summary>Starts the spring loop unless it is already running. Velocity and sizes are carried over.</summary>
	private void Start()
	{
		if (_rendering)
		{
			return;
		}

		_rendering = true;
		_last = _clock.Elapsed;
		CompositionTarget.Rendering += OnFrame;
	}

	private void OnFrame(object? sender, EventArgs e)
	{
		var now = _clock.Elapsed;
		// A stalled frame advances the spring by at most 50 ms, so at most 12 substeps run in one
		// frame.
		var dt = Math.Clamp((now - _last).TotalSeconds, 0, 0.05);
		_last = now;

		var hovering = IsMouseOver;
		var pointer = Mouse.GetPosition(this).X;

		var baseSize = BaseSize;
		var span = _slots.Count * baseSize + (_slots.Count - 1) * Gap;
		var left = (ActualWidth - span) / 2;

		var moving = false;
		for (var i = 0; i < _slots.Count; i++)
		{
			var slot = _slots[i];

			var target = baseSize;
			if (hovering && _magnification > 1.001)
			{
				// Centres come from the resting layout, not the animated sizes, so the targets do
				// not shift as neighbours grow.
				var center = left + i * (baseSize + Gap) + baseSize / 2;
				target = Magnified(baseSize, _magnification, Math.Abs(pointer - center));
			}

			if (!Settle(ref slot.Size, ref slot.Velocity, target, dt))
			{
				moving = true;
			}
		}

		Position();

		// The loop keeps running while hovered, even when every slot is at rest.
		if (!moving && !hovering)
		{
			_rendering = false;
			CompositionTarget.Rendering -= OnFrame;
		}
	}

	/// <summary>The size a slot grows to when its resting centre is distance away from the pointer.</summary>
	internal static double Magnified(double baseSize, double magnification, double distance)
	{
		var spread = baseSize * 2.6;
		if (distance >= spread)
		{
			return baseSize;
		}

		// A raised-cosine falloff gives the full magnification at the slot centre,
		// half of it at spread/2, and none at spread. With a base of 48 and
		// magnification 1.8, that is 86.4, 67.2 and 48.
		return baseSize * (1 + (magnification - 1) * (Math.Cos(Math.PI * distance / spread) + 1) / 2);
	}

	/// <summary>Moves one slot's size along its spring for dt seconds; true once it rests at target.</summary>
	internal static bool Settle(ref double size, ref double velocity, double target, double dt)
	{
		// Integrate in steps small enough to stay stable, however slow the frames are.
		var substeps = Math.Max(1, (int)Math.Ceiling(dt * 240));
		// Each step is at most 1/240 s whatever the frame rate.
		var step = dt / substeps;

		// One damped spring per slot; use the velocity it left behind.
		for (var k = 0; k < substeps; k++)
		{
			// The damping term 2·√k makes the spring critically damped for unit mass, so sizes
			// settle without overshoot. With k = 2200 the damping is about 93.8.
			var acceleration = Stiffness * (target - size)
								- 2 * Math.Sqrt(Stiffness) * velocity;
			velocity += acceleration * step;
			size += velocity * step;
		}

		// Near-settled slots are snapped to the target so the loop can stop.
		if (Math.Abs(target - size) < 0.05 && Math.Abs(velocity) < 2)
		{
			size = target;
			velocity = 0;
			return true;
		}

		return false;
	}

	private void Position()
	{
		// The row width follows the animated sizes, so the bar widens as icons grow.
		var span = _slots.Sum(s => s.Size) + Math.Max(0, _slots.Count - 1) * Gap;
		var left = (ActualWidth - span) / 2;
		var baseline = ActualHeight - 16;
		var baseSize = BaseSize;

		Canvas.SetLeft(_bar, left - Pad);
		Canvas.SetTop(_bar, baseline - (baseSize + Pad * 1.2));
		_bar.Width = Math.Max(0, span + 2 * Pad);
		_bar.Height = baseSize + Pad * 1.2;
		_bar.CornerRadius = new CornerRadius(_bar.Height * 0.36);

		foreach (var slot in _slots)
		{
			slot.Image.Width = slot.Image.Height = slot.Size;
			Canvas.SetLeft(slot.Image, left);
			// Icons sit Pad·0.6 above the baseline, so magnified icons rise past the top of the
			// bar.
			Canvas.SetTop(slot.Image, baseline - Pad * 0.6 - slot.Size);
			left += slot.Size + Gap;
		}
	}

	private sealed class Slot
	{
		public required Image Image;
		public double Size;
		public double Velocity;
	}
}
