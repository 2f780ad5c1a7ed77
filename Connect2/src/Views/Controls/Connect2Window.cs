/*
 * Provides a navigation window with an overlay flyout panel taken from the template part. History
 * moves (refresh, back, forward) are cancelled unless started through Back, which sets a one-shot
 * flag. The panel is hidden on any navigation, on Escape, or on a click on its own background.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Connect2.Extensions;
using System.Windows.Interop;
using System;

namespace Connect2.Views.Controls {
[TemplatePart(Name = "PART_FlyoutPanel", Type = typeof(UIElement))]
public class Connect2Window : NavigationWindow {
  private UIElement flyoutPanel;

  private bool canNavigation;

  public static readonly DependencyProperty FlyoutProperty = DependencyProperty.Register(
      "Flyout", typeof(object), typeof(Connect2Window), new PropertyMetadata(null));

  static Connect2Window() {
    DefaultStyleKeyProperty.OverrideMetadata(typeof(Connect2Window), new FrameworkPropertyMetadata(typeof(Connect2Window)));
  }
  
  public Connect2Window() {
    Navigating += this.Connect2Window_Navigating;
  }

  private void Connect2Window_Navigating(object sender, NavigatingCancelEventArgs e) {
    // Only history moves are cancelled; navigation to a new target always proceeds.
    if (e.NavigationMode == NavigationMode.Refresh || e.NavigationMode == NavigationMode.Back || e.NavigationMode == NavigationMode.Forward) {
      e.Cancel = !canNavigation;
    }

    // The flag is reset on every navigation attempt, so only the history move started by Back goes
    // through.
    this.canNavigation = false;
    this.CloseFlyout();
  }

  public override void OnApplyTemplate() {
    base.OnApplyTemplate();
    this.flyoutPanel = this.Template.FindName("PART_FlyoutPanel", this) as UIElement;
    if (this.flyoutPanel != null) {
      this.flyoutPanel.MouseDown += (sender, args) => {
        // Clicks on the panel's children bubble up with another source, so only clicks on the bare
        // backdrop close it.
        if (args.OriginalSource == sender) {
          this.flyoutPanel.Visibility = Visibility.Collapsed;
        }
      };
    }

    this.KeyDown += this.Connect2Window_KeyDown;

    ScaleWindow.Scale(this);
  }

  private void Connect2Window_KeyDown(object sender, KeyEventArgs e) {
    if (e.Key == Key.Escape) {
      this.CloseFlyout();
      (Flyout as IFlyout)?.OnCancel();
    }
  }

  public object Flyout {
    get { return this.GetValue(FlyoutProperty); }
    set { this.SetValue(FlyoutProperty, value); }
  }

  public void OpenFlyout() {
    // Without the template part, opening and closing the flyout does nothing.
    if (this.flyoutPanel != null) {
      this.flyoutPanel.Visibility = Visibility.Visible;
    }
  }

  public void CloseFlyout() {
    if (this.flyoutPanel != null) {
      this.flyoutPanel.Visibility = Visibility.Collapsed;
    }
  }

  public void Back() {
    if (this.CanGoBack) {
      this.canNavigation = true;
      this.GoBack();
    }
  }
}
}
