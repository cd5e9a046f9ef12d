/*
 * Provides the main window's pop-up UI: an in-window confirmation card, a standalone notice
 * window, a file-size formatter, an update log writer and forwarding overloads for the update
 * dialog. BuildAskCard creates the card's controls once and stores them in fields. ShowAsk refills
 * and restyles those fields on each call and keeps the OK action in askOnOk. HideAsk collapses the
 * card and clears that action. The static notice path takes a different route: it builds a fresh
 * window each time, runs it on its own message loop, and can write a PNG of itself before closing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FileLinkUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Must run before any ShowAsk call, since ShowAsk returns without doing anything while
        /// askMask is still null. The card starts collapsed and stays empty until ShowAsk fills it.
        /// </summary>
        private void BuildAskCard()
        {
            // The mask spans rows 0 to 2 of root and sits at z-index 46, so it dims the window
            // behind the card and blocks clicks to elements drawn beneath it.
            askMask = new Grid { Background = Hex("#E60A0E15"), Visibility = Visibility.Collapsed };
            Grid.SetRow(askMask, 0); Grid.SetRowSpan(askMask, 3);
            Panel.SetZIndex(askMask, 46);
            // Clicking the dimmed backdrop dismisses the prompt exactly like Cancel, so the
            // pending OK action is dropped and never runs.
            askMask.MouseLeftButtonUp += delegate { HideAsk(); };
            root.Children.Add(askMask);

            askCard = new Border
            {
                Width = 434, CornerRadius = new CornerRadius(14),
                Background = Hex("#FF121824"), BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1),
                Padding = new Thickness(24, 22, 24, 20),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 44, ShadowDepth = 10, Opacity = 0.62 }
            };
            askCard.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };  // 卡片区不冒泡到底部
            askMask.Children.Add(askCard);

            StackPanel cs = new StackPanel();
            askCard.Child = cs;

            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cs.Children.Add(head);

            // These warning-style colors and the "!" glyph are only starting values; ShowAsk
            // overwrites them before the card is ever visible.
            askIconRing = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Background = Hex("#FF2A1A20"), BorderBrush = Hex("#FF4A2530"), BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };
            askIconGlyph = new TextBlock
            {
                Text = "!", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Hex(CDanger),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            askIconRing.Child = askIconGlyph;
            Grid.SetColumn(askIconRing, 0);
            head.Children.Add(askIconRing);

            askTitle = new TextBlock
            {
                Text = "", FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Hex(CText),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(askTitle, 1);
            head.Children.Add(askTitle);

            askBody = new TextBlock
            {
                Text = "", FontSize = 11.5, Foreground = Hex(CDim),
                TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 15, 0, 0)
            };
            cs.Children.Add(askBody);

            // 次要提示（灰、小号），不抢戏；为空时整块隐藏
            askHint = new TextBlock
            {
                Text = "", FontSize = 10, Foreground = Hex(CMute),
                TextWrapping = TextWrapping.Wrap, LineHeight = 17, Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            cs.Children.Add(askHint);

            // The star column takes the spare width, which pushes the two auto-sized buttons to
            // the right edge: Cancel in column 1, OK in column 2.
            Grid foot = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cs.Children.Add(foot);

            askCancel = new Border
            {
                Height = 34, Width = 92, CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
                Background = Brushes.Transparent, BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0)
            };
            askCancelLabel = new TextBlock
            {
                Text = "取消", FontSize = 12, Foreground = Hex(CDim),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            askCancel.Child = askCancelLabel;
            askCancel.MouseEnter += delegate { askCancel.Background = Hex(CPanel2); };
            askCancel.MouseLeave += delegate { askCancel.Background = Brushes.Transparent; };
            askCancel.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; HideAsk(); };  // 必须拦截，否则会冒泡到 askMask 内关掉卡片
            Grid.SetColumn(askCancel, 1);
            foot.Children.Add(askCancel);

            askOk = new Border
            {
                Height = 34, Width = 118, CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(CSignal), (Color)ColorConverter.ConvertFromString("#FF2E7BFF"), 135)
            };
            askOkLabel = new TextBlock
            {
                Text = "确定", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex("#FF06121A"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            askOk.Child = askOkLabel;
            askOk.MouseEnter += delegate { askOk.Opacity = 0.88; };
            askOk.MouseLeave += delegate { askOk.Opacity = 1.0; };
            askOk.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                // The action is copied to a local first because HideAsk sets askOnOk to null;
                // reading the field afterwards would always give null. Hiding first also means the
                // card is already closed if the action opens a new prompt through ShowAsk.
                Action onOk = askOnOk;
                HideAsk();
                if (onOk != null) onOk();
            };
            Grid.SetColumn(askOk, 2);
            foot.Children.Add(askOk);
        }

        /// <summary>
        /// Calling this while a prompt is open replaces the earlier prompt's action without running
        /// it. Both branches set every styled property, so a warning prompt followed by a normal
        /// one leaves no red colors behind.
        /// </summary>
        private void ShowAsk(string title, string body, string hint, string okText, bool danger, Action onOk)
        {
            if (askMask == null) return;
            // Other overlay panels are closed first so the card is the only overlay on screen.
            HideSettings(); HideConfig(); HideInfo();
            askTitle.Text = title; askBody.Text = body;
            if (askHint != null)
            {
                // A null hint is stored as an empty string. A null or empty hint collapses the
                // line so it takes no vertical space.
                askHint.Text = hint == null ? "" : hint;
                askHint.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
            }
            askOkLabel.Text = okText;
            askOnOk = onOk;
            if (danger)
            {
                // danger true gives a red gradient on OK and a "!" icon. False gives the signal
                // gradient and an "i" icon.
                askOk.Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(CDanger), (Color)ColorConverter.ConvertFromString("#FFB9303F"), 135);
                askOkLabel.Foreground = Hex("#FF16090C");
                askIconRing.Background = Hex("#FF2A1A20"); askIconRing.BorderBrush = Hex("#FF4A2530");
                askIconGlyph.Foreground = Hex(CDanger); askIconGlyph.Text = "!";
            }
            else
            {
                askOk.Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(CSignal), (Color)ColorConverter.ConvertFromString("#FF2E7BFF"), 135);
                askOkLabel.Foreground = Hex("#FF06121A");
                askIconRing.Background = Hex("#FF10231F"); askIconRing.BorderBrush = Hex("#FF1D4A3C");
                askIconGlyph.Foreground = Hex(CSignal); askIconGlyph.Text = "i";
            }
            askMask.Visibility = Visibility.Visible;
        }

        private void HideAsk()
        {
            // Calling this before BuildAskCard only clears the action.
            if (askMask != null) askMask.Visibility = Visibility.Collapsed;
            askOnOk = null;
        }

        // ----------------------------------------------------------------
        // 独立单次提示卡片（静态）——配色与 ShowAsk 的询问卡片一致。
        // ----------------------------------------------------------------
        public static void ShowNotice(string title, string body)
        {
            ShowNoticeCore(title, body, null);
        }

        /// <summary>
        /// Same notice, but with a file path given the window saves a PNG of itself about 1.2
        /// seconds after it starts and then closes on its own.
        /// </summary>
        public static void ShowNoticeForShot(string title, string body, string shotPath)
        {
            ShowNoticeCore(title, body, shotPath);
        }

        /// <summary>
        /// Builds its own controls because a static method cannot reach the instance fields behind
        /// askCard. It reuses the current Application or creates one, and app.Run then blocks the
        /// caller until the window closes. Any exception, from setup or from Run, is swallowed, so
        /// the caller gets no sign of failure.
        /// </summary>
        private static void ShowNoticeCore(string title, string body, string shotPath)
        {
            try
            {
                Application app = Application.Current;
                if (app == null) app = new Application();

                Window w = new Window
                {
                    Title = "FileLink", Width = 452, SizeToContent = SizeToContent.Height,
                    WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = true
                };

                Border ok = new Border
                {
                    Height = 36, CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 20, 0, 0),
                    Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(CSignal), (Color)ColorConverter.ConvertFromString("#FF2E7BFF"), 135)
                };
                ok.Child = new TextBlock { Text = "知道了", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex("#FF06121A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                ok.MouseEnter += delegate { ok.Opacity = 0.88; };
                ok.MouseLeave += delegate { ok.Opacity = 1.0; };
                ok.MouseLeftButtonUp += delegate { w.Close(); };

                Border container = new Border { CornerRadius = new CornerRadius(14), Background = Hex("#FF121824"), BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1), Padding = new Thickness(24, 22, 24, 20), Margin = new Thickness(14) };
                w.Content = container;
                // Walks from the pressed element up the visual tree. If it reaches the OK button,
                // the handler returns so the click can still close the window; a press anywhere
                // else starts moving the whole borderless window.
                container.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    DependencyObject o = e.OriginalSource as DependencyObject;
                    while (o != null) { if (object.ReferenceEquals(o, ok)) return; o = VisualTreeHelper.GetParent(o); }
                    // DragMove throws InvalidOperationException when the left button is no longer
                    // down.
                    try { w.DragMove(); } catch (Exception) { /* 非拖拽触发时忽略 */ }
                };

                StackPanel cs = new StackPanel();
                container.Child = cs;
                Grid head = new Grid();
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cs.Children.Add(head);
                Border ring = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = Hex("#FF10231F"), BorderBrush = Hex("#FF1D4A3C"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
                ring.Child = new TextBlock { Text = "i", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Hex(CSignal), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(ring, 0);
                head.Children.Add(ring);
                TextBlock titleText = new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Hex(CText), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(titleText, 1);
                head.Children.Add(titleText);
                cs.Children.Add(new TextBlock { Text = body, FontSize = 11.5, Foreground = Hex(CDim), TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 15, 0, 0) });

                cs.Children.Add(ok);

                // Escape or Enter closes the notice the same way the OK button does; this only
                // works while the window has keyboard focus.
                w.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape || e.Key == Key.Return) w.Close(); };
                if (shotPath != null)
                {
                    // The timer waits 1200 ms so layout and the first render have finished. It
                    // stops itself on the first tick, so only one capture happens.
                    DispatcherTimer timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(1200);
                    timer.Tick += delegate(object ss, EventArgs ee)
                    {
                        timer.Stop();
                        try
                        {
                            // The bitmap size comes from the window's actual size at 96 DPI, so
                            // one layout unit becomes one pixel. A 452-wide window gives a
                            // 452-pixel-wide PNG that includes the transparent 14-unit margin. A
                            // zero size makes the constructor throw, and that error is swallowed
                            // like any file error.
                            RenderTargetBitmap rtb = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                            rtb.Render(w);
                            PngBitmapEncoder enc = new PngBitmapEncoder();
                            enc.Frames.Add(BitmapFrame.Create(rtb));
                            // File.Create replaces any existing file at shotPath.
                            using (FileStream fs = File.Create(shotPath)) { enc.Save(fs); }
                        }
                        catch (Exception) { }
                        // The window closes whether or not the PNG was written, which ends app.Run
                        // and returns control to whoever called ShowNoticeForShot.
                        w.Close();
                    };
                    timer.Start();
                }
                app.Run(w);
            }
            catch (Exception) { }
        }

        // ----------------------------------------------------------------
        // 自动更新弹窗（静态）
        // ----------------------------------------------------------------

        private static string SizeText(long b)
        {
            // A size of zero or below gives the unknown-size text rather than "0 KB".
            if (b <= 0) return "未知大小";
            // Below 1 MiB the result is whole kilobytes by integer division, which truncates:
            // 500000 gives 488 KB and 1023 gives 0 KB.
            if (b < 1048576) return (b / 1024).ToString(CultureInfo.InvariantCulture) + " KB";
            // From 1 MiB up the result is megabytes rounded to one decimal: 5000000 / 1048576 =
            // 4.77 gives "4.8 MB". Invariant culture keeps "." as the separator on every system
            // locale.
            return (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        private static void UiLog(string msg)
        {
            try
            {
                // The log folder sits under the application base directory. CreateDirectory does
                // nothing when the folder already exists.
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                Directory.CreateDirectory(dir);
                // Each call appends one line made of local time as HH:mm:ss.fff, two spaces, the
                // message and CRLF, written as UTF-8 without a byte-order mark. Any I/O failure is
                // swallowed, so logging never interrupts the caller.
                File.AppendAllText(Path.Combine(dir, "updateui.log"), DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + msg + "\r\n", new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The shorter overloads fill the missing arguments with defaults: null for shotPath, -1
        /// for forceState and false for the last flag.
        /// </summary>
        internal static void ShowUpdateDialog(AutoUpdate.Info info) { ShowUpdateDialog(info, null, -1, false); }
        internal static void ShowUpdateDialog(AutoUpdate.Info info, string shotPath) { ShowUpdateDialog(info, shotPath, -1, false); }
        internal static void ShowUpdateDialog(AutoUpdate.Info info, string shotPath, int forceState) { ShowUpdateDialog(info, shotPath, forceState, false); }
    }
}
