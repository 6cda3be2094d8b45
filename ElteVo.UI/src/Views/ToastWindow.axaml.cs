/*
 * Shows a stack of toast notifications in a window that does not take focus, with the newest toast
 * on top. Show adds a toast and fades it in. A 100 ms dispatcher timer passes the elapsed time to
 * each toast's Tick method. When Tick returns true, the toast fades out and is removed. The window
 * hides again once no toasts are left.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using ElteVo.UI.Controls;
using ArmDot.Client;

namespace ElteVo.UI.Views;

[HideStrings]
[ObfuscateControlFlow]
public partial class ToastWindow : Window
{
	private readonly DispatcherTimer _timer;

	public ObservableCollection<ToastItem> Toasts { get; } = new ObservableCollection<ToastItem>();

	/// <summary>
	/// Holds toasts whose exit animation is running, so a second removal request for the same toast
	/// does nothing.
	/// </summary>
	private readonly HashSet<ToastItem> _exiting = new HashSet<ToastItem>();

	public ToastWindow()
	{
		InitializeComponent();
		base.ShowActivated = false;
		ToastItemsControl.ItemsSource = Toasts;
		_timer = new DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(100.0)
		};
		_timer.Tick += delegate
		{
			TickDurations();
		};
		_timer.Start();
	}

	public ToastItem Show(string title, string? description = null, string? iconGlyph = "i", string? iconAsset = null, IBrush? accent = null, TimeSpan? duration = null, params ToastAction[] actions)
	{
		ToastItem toastItem = new ToastItem(this, title, description, iconGlyph, iconAsset, accent, duration, actions);
		// Inserting at index 0 puts the newest toast first.
		Toasts.Insert(0, toastItem);
		if (!base.IsVisible)
		{
			Show();
		}
		AnimateIn(toastItem);
		return toastItem;
	}

	internal void Remove(ToastItem item)
	{
		// Not awaited; the fade-out runs in the background.
		RemoveAnimatedAsync(item);
	}

	private void AnimateIn(ToastItem item)
	{
		try
		{
			// Forces layout so the new item's container exists before it is looked up.
			ToastItemsControl.UpdateLayout();
			Control control = ToastItemsControl.ContainerFromItem(item);
			if (control == null)
			{
				return;
			}
			// Transitions are cleared first so the start state (transparent, 20px left, 97% scale)
			// applies instantly.
			control.Transitions = null;
			control.Opacity = 0.0;
			control.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateX(-20px) scale(0.97)");
			// Posted at Background priority so the start state renders before the target values
			// trigger the 180 ms transitions.
			Dispatcher.UIThread.Post(delegate
			{
				if (Toasts.Contains(item))
				{
					control.Transitions = new Transitions
					{
						new DoubleTransition
						{
							Property = Visual.OpacityProperty,
							Duration = TimeSpan.FromMilliseconds(180.0),
							Easing = new CubicEaseOut()
						},
						new TransformOperationsTransition
						{
							Property = Visual.RenderTransformProperty,
							Duration = TimeSpan.FromMilliseconds(180.0),
							Easing = new CubicEaseOut()
						}
					};
					control.Opacity = 1.0;
					control.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateX(0px) scale(1)");
				}
			}, DispatcherPriority.Background);
		}
		catch
		{
		}
	}

	private async System.Threading.Tasks.Task RemoveAnimatedAsync(ToastItem item)
	{
		// Add returns false if the toast is already exiting.
		if (!Toasts.Contains(item) || !_exiting.Add(item))
		{
			return;
		}
		try
		{
			Control control = ToastItemsControl.ContainerFromItem(item);
			if (control != null)
			{
				control.IsHitTestVisible = false;
				control.Transitions = new Transitions
				{
					new DoubleTransition
					{
						Property = Visual.OpacityProperty,
						Duration = TimeSpan.FromMilliseconds(170.0),
						Easing = new QuadraticEaseIn()
					},
					new TransformOperationsTransition
					{
						Property = Visual.RenderTransformProperty,
						Duration = TimeSpan.FromMilliseconds(170.0),
						Easing = new QuadraticEaseIn()
					}
				};
				control.Opacity = 0.0;
				control.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateX(-18px) scale(0.98)");
				// Waits 190 ms, a little longer than the 170 ms transitions, so the fade finishes
				// before the toast is removed.
				await System.Threading.Tasks.Task.Delay(190);
			}
		}
		catch
		{
		}
		// Also reached when the animation threw an exception, so the toast is still removed.
		_exiting.Remove(item);
		Toasts.Remove(item);
		if (Toasts.Count == 0)
		{
			Hide();
		}
	}

	private void TickDurations()
	{
		// Loops backwards because a toast without a container is removed at once, and removing it
		// leaves the lower indices still to visit unchanged.
		for (int num = Toasts.Count - 1; num >= 0; num--)
		{
			ToastItem toastItem = Toasts[num];
			if (toastItem.Tick(TimeSpan.FromMilliseconds(100.0)))
			{
				Remove(toastItem);
			}
		}
	}
}
