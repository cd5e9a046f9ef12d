/*
 * Builds the main window's chrome and overlays in code, all as children of the shared root grid:
 * the title bar in row 0, the central body in row 1, and two hidden masks stacked above them. The
 * gear button toggles a settings drop-down whose mask (settingsMask, z-index 20) covers only rows
 * 1–2. Menu items open the shared info card, whose mask (infoMask, z-index 40) covers every row.
 * The card is filled through ShowInfo, which can also show one optional extra button. The show and
 * hide methods check their fields for null and do nothing before BuildSettingsMenu and
 * BuildInfoCard have run, so those builders must come first for the menu and card to appear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace FileLinkUI
{
    public partial class MainWindow : System.Windows.Window
    {
        // ==================== 标题栏 ====================
        void BuildTitleBar()
        {
            var bar = new System.Windows.Controls.Border
            {
                Background = Hex(CTitle),
                BorderBrush = Hex(CLine),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1)
            };
            // The bar sits in row 0 of root. Its own MouseLeftButtonDown handler below makes the
            // whole strip a drag and maximize target, except where a child marks the press as
            // handled.
            System.Windows.Controls.Grid.SetRow(bar, 0);
            root.Children.Add(bar);

            var g = new System.Windows.Controls.Grid();
            bar.Child = g;
            // There are five columns: brand, status badge, a star column that takes the spare
            // width, gear and window buttons. The star column pushes columns 3 and 4 to the right
            // edge.
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // Logo
            var brand = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(16, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var chip = new System.Windows.Controls.Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new System.Windows.CornerRadius(7),
                Margin = new System.Windows.Thickness(0, 0, 10, 0)
            };
            // This is a two-stop gradient at a 135 degree angle, from the CSignal color to a fixed
            // second color.
            chip.Background = new System.Windows.Media.LinearGradientBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CSignal),
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2E7BFF"), 135);
            chip.Child = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M4 9h9l-2.5-2.5L12 5l4 4-4 4-1.5-1.5L13 10H4zM20 15H11l2.5 2.5L12 19l-4-4 4-4 1.5 1.5L11 14h9z"),
                Fill = System.Windows.Media.Brushes.White,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 13,
                Height = 13,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            brand.Children.Add(chip);
            brand.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "FileLink",
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Hex(CText),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            brand.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "P2P LINK",
                FontSize = 10,
                Foreground = Hex(CMute),
                Margin = new System.Windows.Thickness(9, 1, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            });
            System.Windows.Controls.Grid.SetColumn(brand, 0);
            g.Children.Add(brand);

            // 状态徽标
            var badge = new System.Windows.Controls.Border
            {
                Background = Hex("#1A22E3A6"),
                CornerRadius = new System.Windows.CornerRadius(11),
                Padding = new System.Windows.Thickness(10, 4, 11, 4),
                Margin = new System.Windows.Thickness(16, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var bpn = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var bdot = new System.Windows.Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = Hex(CSignal),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 6, 0)
            };
            bpn.Children.Add(bdot);
            // The badge text is fixed and has no binding. It reads "direct · zero relay" and does
            // not change with connection state.
            bpn.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "直连 · 零中转",
                FontSize = 11,
                Foreground = Hex(CSignal),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            badge.Child = bpn;
            System.Windows.Controls.Grid.SetColumn(badge, 1);
            g.Children.Add(badge);

            // 设置齿轮
            var setBtn = new System.Windows.Controls.Border
            {
                Width = 44, Height = 46,
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "设置（版本、更新、用户、常规选项）"
            };
            var setIcon = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M12 8.5a3.5 3.5 0 1 0 0 7 3.5 3.5 0 0 0 0-7zm8 3.5c0 .6-.05 1.1-.15 1.6l1.7 1.3-1.6 2.8-2-.8c-.8.7-1.7 1.2-2.7 1.6l-.3 2.1h-3.2l-.3-2.1c-1-.3-1.9-.9-2.7-1.6l-2 .8-1.6-2.8 1.7-1.3a8 8 0 0 1 0-3.2L4.8 9.1l1.6-2.8 2 .8c.8-.7 1.7-1.2 2.7-1.6l.3-2.1h3.2l.3 2.1c1 .3 1.9.9 2.7 1.6l2-.8 1.6 2.8-1.7 1.3c.1.5.15 1 .15 1.7z"),
                Fill = Hex(CMute), Width = 15, Height = 15, Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            setBtn.Child = setIcon;
            // Hover only swaps the background and icon colors. Leaving restores the transparent
            // background and CMute, so there is no lingering pressed state.
            setBtn.MouseEnter += (s, e) => { setBtn.Background = Hex("#FF1A2130"); setIcon.Fill = Hex(CText); };
            setBtn.MouseLeave += (s, e) => { setBtn.Background = System.Windows.Media.Brushes.Transparent; setIcon.Fill = Hex(CMute); };
            // 按下即消费事件，标题栏不再触发拖拽
            setBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            // The menu opens or closes on release, not press. Because the press was already
            // handled, the bar never started a drag, so the release reaches this handler.
            setBtn.MouseLeftButtonUp += (s, e) => { e.Handled = true; ToggleSettings(); };
            System.Windows.Controls.Grid.SetColumn(setBtn, 3);
            g.Children.Add(setBtn);

            // 窗口控制
            var wpn = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var minB = WinBtn("M4 11h12v1.6H4z", false);
            var closeB = WinBtn("M5.2 4 4 5.2 10.8 12 4 18.8 5.2 20 12 13.2 18.8 20 20 18.8 13.2 12 20 5.2 18.8 4 12 10.8z", true);
            wpn.Children.Add(minB);
            wpn.Children.Add(closeB);
            System.Windows.Controls.Grid.SetColumn(wpn, 4);
            g.Children.Add(wpn);

            // This runs for presses on the bar itself and for any child press that was not marked
            // handled, such as the logo and the badge.
            bar.MouseLeftButtonDown += (s, e) =>
            {
                // A double-click toggles between Maximized and Normal. The first click of that
                // pair still arrives with ClickCount 1 and goes down the drag branch.
                if (e.ClickCount == 2)
                {
                    WindowState = WindowState == System.Windows.WindowState.Maximized
                        ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
                }
                else if (WindowState == System.Windows.WindowState.Normal)
                {
                    // Dragging is allowed only in the Normal state. DragMove throws if the left
                    // button is no longer down, and any such exception is swallowed, so a
                    // cancelled drag does nothing.
                    try { DragMove(); }
                    catch (Exception) { /* 拖拽被系统中断时忽略 */ }
                }
            };
        }

        // 窗口按钮：淡出背景，无粗描边
        System.Windows.Controls.Border WinBtn(string pathData, bool isClose)
        {
            // Builds one 44×46 caption button from icon geometry. isClose picks both the hover
            // colors and the click action: Close() for the close button, Minimized for the other.
            var b = new System.Windows.Controls.Border
            {
                Width = 44, Height = 46,
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var p = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(pathData),
                Fill = Hex(CMute), Width = 10, Height = 10,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            b.Child = p;
            // 按下即消费，避免触发窗口拖拽
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            b.MouseEnter += (s, e) =>
            {
                // The close button gets a red-tinted background and CDanger icon on hover. The
                // other button gets the same neutral hover as the gear.
                b.Background = isClose ? Hex("#FF3A1620") : Hex("#FF1A2130");
                p.Fill = isClose ? Hex(CDanger) : Hex(CText);
            };
            b.MouseLeave += (s, e) =>
            {
                b.Background = System.Windows.Media.Brushes.Transparent;
                p.Fill = Hex(CMute);
            };
            // The action fires on release over the button. The press was handled above, so the bar
            // neither drags nor treats a quick double press as a maximize toggle.
            b.MouseLeftButtonUp += (s, e) =>
            {
                if (isClose) Close(); else WindowState = System.Windows.WindowState.Minimized;
            };
            return b;
        }

        // ==================== 设置菜单（标题栏齿轮） ====================
        void BuildSettingsMenu()
        {
            // 全屏透明遮罩：点击任意空白处关闭
            settingsMask = new System.Windows.Controls.Grid
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Visibility = System.Windows.Visibility.Collapsed
            };
            // The mask spans rows 1–2 only, leaving the title bar uncovered. A second gear click
            // therefore reaches ToggleSettings, which hides the menu. The caption buttons also
            // stay usable while the menu is open.
            System.Windows.Controls.Grid.SetRow(settingsMask, 1);
            System.Windows.Controls.Grid.SetRowSpan(settingsMask, 2);
            System.Windows.Controls.Panel.SetZIndex(settingsMask, 20);
            // A release anywhere on the transparent mask outside the menu closes it. Clicks on the
            // menu itself are handled and never reach here.
            settingsMask.MouseLeftButtonUp += (s, e) => HideSettings();
            root.Children.Add(settingsMask);

            // 下拉菜单：深色主题、直角
            var menu = new System.Windows.Controls.Border
            {
                Width = 168,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                CornerRadius = new System.Windows.CornerRadius(0),
                Background = Hex("#FF141B27"),
                BorderThickness = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(0, 4, 0, 4)
            };
            // 菜单本体吃点击，不会冒泡到遮罩关闭；并支持移开即关
            menu.MouseLeftButtonUp += (s, e) => e.Handled = true;
            // Moving the pointer off the menu closes it as well. The menu does not stay open once
            // the cursor has left it.
            menu.MouseLeave += (s, e) => HideSettings();
            settingsMask.Children.Add(menu);

            var panel = new System.Windows.Controls.StackPanel();
            menu.Child = panel;
            // The panel is kept in settingsStack so FillSettingsMenu can rebuild its items later
            // without rebuilding the border.
            settingsStack = panel;
            FillSettingsMenu();
        }

        // 首页（紧凑）：本机设置 / 关于 / 退出
        void FillSettingsMenu()
        {
            var panel = settingsStack;
            if (panel == null) return;
            // Clearing first lets this run on every open without duplicating items. It also
            // returns early if BuildSettingsMenu has not created the panel yet.
            panel.Children.Clear();

            // 用齿状图标，与标题栏齿轮呼应
            const string GearPath = "M12 8.5a3.5 3.5 0 1 0 0 7 3.5 3.5 0 0 0 0-7zm8 3.5c0 .6-.05 1.1-.15 1.6l1.7 1.3-1.6 2.8-2-.8c-.8.7-1.7 1.2-2.7 1.6l-.3 2.1h-3.2l-.3-2.1c-1-.3-1.9-.9-2.7-1.6l-2 .8-1.6-2.8 1.7-1.3a8 8 0 0 1 0-3.2L4.8 9.1l1.6-2.8 2 .8c.8-.7 1.7-1.2 2.7-1.6l.3-2.1h3.2l.3 2.1c1 .3 1.9.9 2.7 1.6l2-.8 1.6 2.8-1.7 1.3c.1.5.15 1 .15 1.7z";
            // Each item gets a label, a hint glyph, icon geometry and an action. MenuItem hides
            // the menu before invoking the action.
            panel.Children.Add(MenuItem("本机设置", "›", GearPath, () => ShowConfig(true)));
            panel.Children.Add(MenuItem("关于 FileLink", "›", "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm1 15h-2v-6h2zm0-8h-2V7h2z", ShowAbout));
            // The exit item passes an empty hint, so MenuItem adds no hint text for it.
            panel.Children.Add(MenuItem("退出程序", "", "M10 4H4v16h6v-2H6V6h4zm5 4l-1 1 3 3H9v2h8l-3 3 1 1 5-5z", () => Close()));
        }

        // 菜单项
        System.Windows.Controls.Border MenuItem(string title, string hint, string icon, System.Action action)
        {
            // Builds one 36-pixel row with three columns: a fixed 22-pixel icon column, the title,
            // and an auto-width hint. The hint column collapses to nothing when there is no hint.
            var item = new System.Windows.Controls.Border
            {
                Height = 36,
                CornerRadius = new System.Windows.CornerRadius(0),
                Margin = new System.Windows.Thickness(4, 0, 4, 0),
                Padding = new System.Windows.Thickness(10, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent
            };
            var g = new System.Windows.Controls.Grid();
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(22) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var ic = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(icon),
                Fill = Hex(CDim), Width = 14, Height = 14,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(ic, 0);
            g.Children.Add(ic);
            var tb = new System.Windows.Controls.TextBlock
            {
                Text = title,
                FontSize = 12,
                Foreground = Hex(CText),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(tb, 1);
            g.Children.Add(tb);
            System.Windows.Controls.TextBlock hintBlock = null;
            // The hint block is created only for a non-empty hint. The hover handlers check
            // hintBlock for null for that reason.
            if (!string.IsNullOrEmpty(hint))
            {
                hintBlock = new System.Windows.Controls.TextBlock
                {
                    Text = hint,
                    FontSize = 11,
                    Foreground = Hex(CMute),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0)
                };
                System.Windows.Controls.Grid.SetColumn(hintBlock, 2);
                g.Children.Add(hintBlock);
            }
            item.Child = g;
            // Hover recolors all parts together: background, icon to CAccent, title to white and
            // hint to a light tint. MouseLeave puts back the exact starting colors.
            item.MouseEnter += (s, e) => { item.Background = Hex("#FF24314A"); ic.Fill = Hex(CAccent); tb.Foreground = Hex("#FFFFFFFF"); if (hintBlock != null) hintBlock.Foreground = Hex("#FFC8D6EE"); };
            item.MouseLeave += (s, e) => { item.Background = System.Windows.Media.Brushes.Transparent; ic.Fill = Hex(CDim); tb.Foreground = Hex(CText); if (hintBlock != null) hintBlock.Foreground = Hex(CMute); };
            // The release is handled so it does not bubble to the mask. The menu is hidden before
            // the action runs, so a card or dialog opened by the action never appears with the
            // menu still showing.
            item.MouseLeftButtonUp += (s, e) => { e.Handled = true; HideSettings(); if (action != null) action(); };
            return item;
        }

        void ToggleSettings()
        {
            if (settingsMask == null) return;
            // When the menu is already visible, a gear click simply closes it; this is the toggle
            // half of the method.
            if (settingsMask.Visibility == System.Windows.Visibility.Visible) { HideSettings(); return; }
            // 每次打开都置顶，避免被链路侧等栏位覆盖
            root.Children.Remove(settingsMask);
            root.Children.Add(settingsMask);
            // The items are rebuilt on each open, so they pick up any state the menu builders read
            // at that moment.
            FillSettingsMenu();
            settingsMask.Visibility = System.Windows.Visibility.Visible;
        }
        void HideSettings()
        {
            // Hiding only collapses the mask and its menu. Nothing is destroyed, so the next open
            // reuses them.
            if (settingsMask != null) settingsMask.Visibility = System.Windows.Visibility.Collapsed;
        }

        void CheckUpdateManual()
        {
            // The toast is shown on the calling thread before the background work starts, so the
            // user gets feedback at once.
            Toast("正在检查更新…");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                AutoUpdate.Info info = null; string err = null;
                // The check runs on a thread-pool thread. Any exception is reduced to its message
                // here instead of escaping the worker.
                try { info = AutoUpdate.Check(); }
                catch (Exception ex) { err = ex.Message; }
                // Results are handed to Post, because Toast and ShowUpdateDialog touch UI elements
                // and the work item is not on the UI thread.
                Post(() =>
                {
                    // An error wins over everything else; info is still null when Check threw. A
                    // non-null info means an update was found and opens the update dialog.
                    if (err != null) { Toast("检查更新失败：" + err); return; }
                    if (info != null) { ShowUpdateDialog(info); return; }
                    // A null info with no error counts as up to date. The message then depends on
                    // AutoUpdate.Staged, which marks an update that is ready and applies on
                    // restart.
                    Toast(AutoUpdate.Staged ? "已是最新（更新已就绪，重启后生效）" : "已是最新版本 v" + AutoUpdate.MyVersion);
                });
            });
        }

        void OpenLogDir()
        {
            // The log folder is resolved against the application's base directory, not the current
            // working directory.
            OpenFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"));
        }

        // 打开本机文件夹：不存在就先建，保证点了一定有反应
        void OpenFolder(string path)
        {
            try
            {
                // A missing folder is created first, so opening it always shows something. Failure
                // to create or launch falls into the same toast.
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                // The path is wrapped in quotes so explorer receives it as one argument even when
                // it contains spaces.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\""));
            }
            catch (Exception ex) { Toast("打开失败：" + ex.Message); }
        }

        void ShowAbout()
        {
            // The name comes from the cfgName box, trimmed. It falls back to the fixed label "本机"
            // (this machine) when the box is missing or holds only whitespace; for example "  abc
            // " shows as "abc".
            var who = cfgName != null && cfgName.Text.Trim().Length > 0 ? cfgName.Text.Trim() : "本机";
            // The id is empty when engine is null. In that case the " · id" suffix on the user
            // line is left out entirely.
            var idNow = engine != null ? engine.MyId : "";
            // The body is built fresh on every call, so it reflects the current name, id and
            // auto-update state. The auto-update line shows one of three states: off, staged for
            // install, or on. The extra button runs CheckUpdateManual after the card closes.
            ShowInfo("关于 FileLink",
                "FileLink  v" + AutoUpdate.MyVersion + "\r\n\r\n" +
                "用户与用户直连发送文件，文件不经过任何服务器中转，\r\n" +
                "只在你的电脑与对方电脑之间传输，私密发送，安全可靠。\r\n\r\n" +
                "传输全程加密，只有使用同一房间口令的人才能接收；\r\n" +
                "对方不接收，文件就不会落到任何第三方手里。\r\n\r\n" +
                "用户：" + who + (string.IsNullOrEmpty(idNow) ? "" : " · " + idNow) + "\r\n" +
                "自动更新：" + (!AutoUpdate.Enabled ? "已关闭（可在设置里开启）" : (AutoUpdate.Staged ? "更新已就绪，退出后安装" : "已开启，启动时检查")) + "\r\n\r\n" +
                "lanvero · Peldatro.cn 版权所有",
                "检查更新", CheckUpdateManual);
        }

        // 通用信息卡片
        void BuildInfoCard()
        {
            // The mask spans all three rows, including the title bar. With z-index 40 it sits
            // above the settings mask, and while it is shown the caption buttons cannot be
            // clicked.
            infoMask = new System.Windows.Controls.Grid
            {
                Background = Hex("#E60A0E15"),
                Visibility = System.Windows.Visibility.Collapsed
            };
            System.Windows.Controls.Grid.SetRow(infoMask, 0);
            System.Windows.Controls.Grid.SetRowSpan(infoMask, 3);
            System.Windows.Controls.Panel.SetZIndex(infoMask, 40);
            infoMask.MouseLeftButtonUp += (s, e) => HideInfo();
            root.Children.Add(infoMask);

            var card = new System.Windows.Controls.Border
            {
                Width = 420,
                CornerRadius = new System.Windows.CornerRadius(14),
                Background = Hex("#FF121824"),
                BorderBrush = Hex(CLineLit),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(26, 22, 26, 20),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 40, ShadowDepth = 8, Opacity = 0.6
                }
            };
            // Releases inside the card are handled so they never bubble to the mask, which would
            // close the card.
            card.MouseLeftButtonUp += (s, e) => e.Handled = true;
            infoMask.Children.Add(card);

            var p = new System.Windows.Controls.StackPanel();
            card.Child = p;

            var title = new System.Windows.Controls.Grid();
            title.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            title.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            // The default title is overwritten by each ShowInfo call. It only matters if the mask
            // were made visible some other way.
            infoTitle = new System.Windows.Controls.TextBlock
            {
                Text = "关于 FileLink",
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Hex(CText),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            title.Children.Add(infoTitle);
            var close = new System.Windows.Controls.Border
            {
                Width = 26, Height = 26, CornerRadius = new System.Windows.CornerRadius(7),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "关闭"
            };
            var ci = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M5.2 4 4 5.2 10.8 12 4 18.8 5.2 20 12 13.2 18.8 20 20 18.8 13.2 12 20 5.2 18.8 4 12 10.8z"),
                Fill = Hex(CMute), Width = 10, Height = 10,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            close.Child = ci;
            close.MouseEnter += (s, e) => { close.Background = Hex("#FF3A1620"); ci.Fill = Hex(CDanger); };
            close.MouseLeave += (s, e) => { close.Background = System.Windows.Media.Brushes.Transparent; ci.Fill = Hex(CMute); };
            close.MouseLeftButtonUp += (s, e) => { e.Handled = true; HideInfo(); };
            System.Windows.Controls.Grid.SetColumn(close, 1);
            title.Children.Add(close);
            p.Children.Add(title);

            p.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1, Background = Hex(CLine), Margin = new System.Windows.Thickness(0, 14, 0, 14)
            });

            // The body starts empty and is filled by ShowInfo. Text wraps inside the card's fixed
            // 420-pixel width with a 21-pixel line height.
            infoBody = new System.Windows.Controls.TextBlock
            {
                Text = "",
                FontSize = 11.5,
                Foreground = Hex(CDim),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                LineHeight = 21
            };
            p.Children.Add(infoBody);

            var btnRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 18, 0, 0)
            };
            p.Children.Add(btnRow);

            // 次按钮（可选）：如「检查更新」，绿色
            var alt = new System.Windows.Controls.Border
            {
                Height = 36,
                CornerRadius = new System.Windows.CornerRadius(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                Padding = new System.Windows.Thickness(16, 0, 16, 0),
                Background = Hex("#FF14301F"),
                BorderBrush = Hex("#FF2E5A48"),
                BorderThickness = new System.Windows.Thickness(1),
                Visibility = System.Windows.Visibility.Collapsed
            };
            infoAltLabel = new System.Windows.Controls.TextBlock
            {
                Text = "检查更新",
                FontSize = 12,
                Foreground = Hex(CSignal),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            alt.Child = infoAltLabel;
            alt.MouseEnter += (s, e) => alt.Background = Hex("#FF18402B");
            alt.MouseLeave += (s, e) => alt.Background = Hex("#FF14301F");
            // The action is copied into a local before the card is hidden, so this click runs the
            // action that belonged to the card on screen. It still runs even if that action or a
            // later ShowInfo replaces infoAltAction.
            alt.MouseLeftButtonUp += (s, e) => { e.Handled = true; var a = infoAltAction; HideInfo(); if (a != null) a(); };
            btnRow.Children.Add(alt);
            infoAlt = alt;

            var ok = new System.Windows.Controls.Border
            {
                Height = 36,
                CornerRadius = new System.Windows.CornerRadius(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new System.Windows.Thickness(20, 0, 20, 0),
                Background = Hex("#FF1D2738")
            };
            ok.Child = new System.Windows.Controls.TextBlock
            {
                Text = "知道了",
                FontSize = 12,
                Foreground = Hex(CText),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            ok.MouseEnter += (s, e) => ok.Background = Hex("#FF26334A");
            ok.MouseLeave += (s, e) => ok.Background = Hex("#FF1D2738");
            // The plain confirm button only hides the card. It never runs infoAltAction.
            ok.MouseLeftButtonUp += (s, e) => { e.Handled = true; HideInfo(); };
            btnRow.Children.Add(ok);
        }

        void ShowInfo(string title, string body)
        {
            // This overload passes null for altText, which hides the extra button and clears any
            // action left from the previous card.
            ShowInfo(title, body, null, null);
        }

        // 带次按钮的提示卡：altText 非空时显示，点击后关闭并执行 altAction
        void ShowInfo(string title, string body, string altText, System.Action altAction)
        {
            // Any open settings menu is closed first, so both overlays never show at the same
            // time.
            HideSettings();
            if (infoTitle != null) infoTitle.Text = title;
            if (infoBody != null) infoBody.Text = body;
            // The stored action depends only on altText. A null altText drops altAction even if
            // one was passed, so a stale callback cannot fire.
            infoAltAction = altText == null ? null : altAction;
            if (infoAlt != null)
            {
                // Only null hides the extra button. An empty altText still shows it, with an empty
                // label.
                infoAlt.Visibility = altText == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                if (altText != null && infoAltLabel != null) infoAltLabel.Text = altText;
            }
            // If BuildInfoCard has not run, every field here is null and the call does nothing.
            if (infoMask != null) infoMask.Visibility = System.Windows.Visibility.Visible;
        }
        void HideInfo()
        {
            if (infoMask != null) infoMask.Visibility = System.Windows.Visibility.Collapsed;
        }

        // ==================== 中部 ====================
        void BuildBody()
        {
            // The body fills root row 1, under the title bar. The settings mask later covers this
            // row and the next.
            body = new System.Windows.Controls.Grid { Background = Hex(CBg) };
            System.Windows.Controls.Grid.SetRow(body, 1);
            root.Children.Add(body);
            // The peer list column starts 238 pixels wide and is kept in peerCol. The star column
            // after it takes the remaining width.
            peerCol = new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(238) };
            body.ColumnDefinitions.Add(peerCol);
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            // BuildPeers is called after body and both columns exist. The right-hand panel is
            // built after it.
            BuildPeers();

            var right = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(16, 14, 16, 14) };
            System.Windows.Controls.Grid.SetColumn(right, 1);
            body.Children.Add(right);
            // The right grid has three rows: a fixed 192-pixel row, a 12-pixel gap row and a star
            // row for the rest. All three are defined before the grid is passed to BuildLinkPanel
            // and BuildTaskPanel.
            right.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(192) });
            right.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(12) });
            right.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            BuildLinkPanel(right);
            BuildTaskPanel(right);
        }
    }
}
