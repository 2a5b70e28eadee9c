/*
 * A borderless, always-on-top toast that appears without taking focus and shows a title, a close
 * button and a clickable body. Clicking the body closes the toast and then runs the caller's
 * activate callback. A timer closes it on its own after 30 seconds for kind "call" and after 7
 * seconds for any other kind, and the countdown pauses while the mouse is over it. Position places
 * the toast at the bottom-right of the work area, and a higher index moves it up one slot in the
 * stack.
 */
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace CyroZo.Desktop;

internal sealed class ChatNotificationWindow : Window
{
	/// <summary>
	/// Auto-close countdown, stopped while hovered and once the window has closed.
	/// </summary>
	private readonly System.Windows.Threading.DispatcherTimer _timer;

	internal string Kind { get; }

	internal ChatNotificationWindow(string title, string body, string kind, Action activate)
	{
		Kind = kind;
		Width = 350;
		Height = 136;
		WindowStyle = WindowStyle.None;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		// Keeps keyboard focus on whatever window had it when the toast pops up.
		ShowActivated = false;
		Topmost = true;
		Background = new SolidColorBrush(Color.FromRgb(19, 21, 19));
		Foreground = Brushes.White;
		var grid = new Grid { Margin = new Thickness(16) };
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		grid.RowDefinitions.Add(new RowDefinition());
		// The title has no row set, so it shares row 0 with the close button; the 32-pixel right
		// margin leaves room for the 26-pixel button.
		var titleText = new TextBlock
		{
			Text = title,
			FontSize = 15,
			FontWeight = FontWeights.Bold,
			Margin = new Thickness(0, 0, 32, 10),
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		grid.Children.Add(titleText);
		var close = new Button
		{
			Content = "×",
			Width = 26,
			Height = 26,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Top,
			Background = Brushes.Transparent,
			Foreground = Brushes.White,
			BorderThickness = new Thickness(0),
			ToolTip = "Закрыть уведомление"
		};
		close.Click += (_, e) =>
		{
			// Marks the routed click as handled so handlers further up the tree do not also react
			// to it.
			e.Handled = true;
			Close();
		};
		grid.Children.Add(close);
		var bodyButton = new Button
		{
			Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, MaxHeight = 56 },
			HorizontalContentAlignment = HorizontalAlignment.Left,
			VerticalContentAlignment = VerticalAlignment.Top,
			Background = Brushes.Transparent,
			Foreground = Brushes.White,
			BorderThickness = new Thickness(0),
			ToolTip = kind == "call" ? "Открыть входящий звонок" : "Открыть переписку"
		};
		bodyButton.Click += (_, _) =>
		{
			// The toast closes before activate runs, so it is already gone when the target view
			// opens.
			Close();
			activate();
		};
		Grid.SetRow(bodyButton, 1);
		grid.Children.Add(bodyButton);
		var border = new Border
		{
			BorderBrush = new SolidColorBrush(Color.FromRgb(255, 23, 60)),
			BorderThickness = new Thickness(3, 0, 0, 0),
			Child = grid
		};
		Content = border;
		_timer = new System.Windows.Threading.DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(kind == "call" ? 30 : 7)
		};
		_timer.Tick += (_, _) => Close();
		Closed += (_, _) => _timer.Stop();
		MouseEnter += (_, _) => _timer.Stop();
		// DispatcherTimer.Start begins a full new interval, so leaving the toast restarts the
		// whole 7 or 30 seconds.
		MouseLeave += (_, _) => _timer.Start();
		_timer.Start();
	}

	internal void Position(int index)
	{
		var area = SystemParameters.WorkArea;
		// Right edge of the work area minus the 350-pixel width and a 16-pixel gap, clamped so the
		// toast never starts left of the work area.
		Left = Math.Max(area.Left, area.Right - Width - 16);
		// Each index step lifts the toast by its height plus 10. For example, with a bottom of
		// 1040 and index 1: 1040 - 136 - 16 - 146 = 742. Math.Max keeps deep stacks from rising
		// above the work area top.
		Top = Math.Max(area.Top, area.Bottom - Height - 16 - index * (Height + 10));
	}
}
