/*
 * Fills the parts of the main window that live off the engine's lists: the peer column rows, the
 * task card with its filter pills and rows, the status bar, the "nothing selected" gate scene and
 * the small text helpers the other files share. RenderPeers and RenderTasks rebuild their panels
 * from engine snapshots (taken under peerLock / taskLock) and run on PeersChanged / TasksChanged.
 * The static update dialog shows a found version, downloads it with progress, and on --updshot /
 * --updauto saves a PNG of itself and ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FileLinkUI {
    /// <summary>
    /// Live controls of one task row, registered by TaskRow so OnTick can update them in place.
    /// Last is the state the row was built with.
    /// </summary>
    internal class RowRef {
        public Xfer T;
        public RingCtl Ring;
        public ProgressBar Bar;
        public TextBlock Meta;
        public Border Pill;
        public TextBlock PillText;
        public TextBlock Name;
        public string Last;
    }

    public partial class MainWindow : Window {

        // 配置文件里本程序会写的键；其余行由 KeepExtraCfgLines 原样保留
        static readonly string[] KnownCfgKeys = { "server", "room", "name", "dir", "autoupdate", "win" };

        // 当前选中节点的 Id：引擎增删节点后按 Id 找回 sel
        string selId;

        // ====================== 状态栏 ======================
        private void BuildStatusBar() {
            // The bar sits in row 2 of root and has only a top border line, which separates it
            // from the content.
            Border bar = new Border { Background = Hex(CTitle), BorderBrush = Hex(CLine), BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(bar, 2);
            root.Children.Add(bar);
            Grid g = new Grid { Margin = new Thickness(16, 0, 16, 0) };
            bar.Child = g;
            // The left status text takes the star column and is cut with an ellipsis. The version
            // text takes an auto-sized column on the right.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            statusLeft = new TextBlock { Text = "未连接", FontSize = 10, Foreground = Hex(CMute), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            g.Children.Add(statusLeft);
            statusRight = new TextBlock { Text = "v" + AutoUpdate.MyVersion, FontSize = 10, Foreground = Hex(CMute), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(statusRight, 1);
            g.Children.Add(statusRight);
        }

        // ====================== 任务卡 ======================
        private void BuildTaskPanel(Grid main) {
            taskCard = new Border {
                CornerRadius = new CornerRadius(12), BorderBrush = Hex(CLine), BorderThickness = new Thickness(1),
                Background = Hex(CPanel), AllowDrop = true
            };
            Grid.SetRow(taskCard, 2);
            main.Children.Add(taskCard);
            // DragOver reuses the DragEnter handler, so the drop effect is set again on every move
            // and not only on entry.
            taskCard.DragEnter += OnTaskDragEnter;
            taskCard.DragOver += OnTaskDragEnter;
            taskCard.DragLeave += OnTaskDragLeave;
            taskCard.Drop += OnTaskDrop;

            Grid g = new Grid { Margin = new Thickness(1) };
            taskCard.Child = g;
            // The header row is 46 px and the task list fills the rest.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // This 1 px border has no row set, so it sits in row 0 and, aligned to the bottom,
            // draws the divider under the header.
            g.Children.Add(new Border { Height = 1, Background = Hex(CLine), VerticalAlignment = VerticalAlignment.Bottom });

            // —— 标题行：传输 + 数量 + 对象 · 筛选 · 清理 · 发送
            Grid head = new Grid { Margin = new Thickness(16, 0, 12, 0) };
            g.Children.Add(head);
            // The five columns are the title with its count, the peer label (star-sized, trimmed),
            // the filter pills, the clear button and the send button.
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(new TextBlock { Text = "传输", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex(CText), VerticalAlignment = VerticalAlignment.Center });
            taskCount = new TextBlock { Text = "0", FontSize = 10, Foreground = Hex(CMute), Margin = new Thickness(7, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas") };
            title.Children.Add(taskCount);
            head.Children.Add(title);
            taskPeerLabel = new TextBlock { Text = "全部用户", FontSize = 10.5, Foreground = Hex(CDim), Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(taskPeerLabel, 1);
            head.Children.Add(taskPeerLabel);

            StackPanel pills = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // keys and names are parallel arrays, and index i pairs a filter key with its label.
            string[] keys = { "all", "run", "done", "fail" };
            string[] names = { "全部", "进行中", "已完成", "异常" };
            for (int i = 0; i < keys.Length; i++) {
                // The key is copied to a local inside the loop. Without this, every click lambda
                // would share the loop variable i and read it after the loop ended.
                string key = keys[i];
                Border pill = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 4, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent };
                TextBlock lb = new TextBlock { Text = names[i], FontSize = 10.5, Foreground = Hex(CMute) };
                pill.Child = lb;
                pill.MouseLeftButtonUp += (s, e) => { filter = key; RenderTasks(); };
                // The three lists are filled together and share one index, which RenderTasks uses
                // to highlight the active pill.
                filterPills.Add(pill); filterKeys.Add(key); filterLabels.Add(lb);
                pills.Children.Add(pill);
            }
            Grid.SetColumn(pills, 2);
            head.Children.Add(pills);

            // The string is SVG-style path data for the trash-can icon.
            Border clear = IconBtn("M9 3h6l1 2h4v2H4V5h4zM6 9h12l-1 12H7z", "清理已完成", (s, e) => { ClearDone(); });
            clear.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(clear, 3);
            head.Children.Add(clear);

            Border send = new Border {
                Height = 28, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(8, 0, 0, 0),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(CSignal), (Color)ColorConverter.ConvertFromString("#FF2E7BFF"), 135)
            };
            send.Child = new TextBlock { Text = "发送文件", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Hex("#FF06121A"), VerticalAlignment = VerticalAlignment.Center };
            // Hovering dims the send button slightly, and leaving restores it.
            send.MouseEnter += (s, e) => send.Opacity = 0.88;
            send.MouseLeave += (s, e) => send.Opacity = 1.0;
            send.MouseLeftButtonUp += (s, e) => PickFiles();
            Grid.SetColumn(send, 4);
            head.Children.Add(send);

            // —— 任务列表
            taskScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(12, 10, 12, 4) };
            Grid.SetRow(taskScroll, 1);
            g.Children.Add(taskScroll);
            taskPanel = new StackPanel();
            taskScroll.Content = taskPanel;
        }

        /// <summary>
        /// Rebuilds the task rows from the engine's task list: only the selected peer's tasks when
        /// someone is selected, otherwise all, narrowed by the filter pill. The left-column counts
        /// always cover every task.
        /// </summary>
        private void RenderTasks() {
            // Nothing is drawn before the panel is built or while no engine is attached.
            if (taskPanel == null || engine == null) return;
            List<Xfer> all = engine.Snapshot();
            Peer cur = CurPeer();
            // rowRefs is cleared together with the panel, so no reference to a removed row is
            // kept.
            rowRefs.Clear();
            taskPanel.Children.Clear();
            int shown = 0, nOut = 0, nIn = 0, nFail = 0;
            foreach (Xfer t in all) {
                // Dir 0 counts as outgoing and any other value as incoming; only "done" tasks
                // count toward the two direction totals.
                if (t.State == "done") { if (t.Dir == 0) nOut++; else nIn++; }
                else if (t.State == "fail") nFail++;
                if (cur != null && t.PeerId != cur.Id) continue;
                // Filter rules: "run" hides done and failed tasks, so every other state shows.
                // "done" and "fail" show exactly that state. "all", or any other value, hides
                // nothing.
                bool fin = t.State == "done" || t.State == "fail";
                if (filter == "run" && fin) continue;
                if ((filter == "done" || filter == "fail") && t.State != filter) continue;
                taskPanel.Children.Add(TaskRow(t));
                shown++;
            }
            // The empty-list text depends on the case: an active filter says nothing matches, a
            // selected peer gets a drag hint with its name, and otherwise the user is asked to
            // pick a peer first.
            if (shown == 0) {
                taskPanel.Children.Add(new TextBlock {
                    Text = "暂无传输任务\n" + (filter != "all" ? "没有符合筛选条件的任务"
                        : (cur != null ? "把文件拖到这里，或点「发送文件」发给 " + cur.Name : "先在左侧选择一位用户，再把文件拖到这里")),
                    FontSize = 11, Foreground = Hex(CMute), TextAlignment = TextAlignment.Center, LineHeight = 20,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 36, 0, 0)
                });
            }
            // The header count is the number of rows shown, not the total number of tasks.
            if (taskCount != null) taskCount.Text = shown.ToString();
            if (taskPeerLabel != null) taskPeerLabel.Text = cur != null ? "与 " + cur.Name : "全部用户";
            for (int i = 0; i < filterPills.Count; i++) {
                bool on = filterKeys[i] == filter;
                filterPills[i].Background = on ? Hex("#FF1B2740") : Brushes.Transparent;
                filterLabels[i].Foreground = Hex(on ? CText : CMute);
            }
            if (stOut != null) stOut.Text = nOut.ToString();
            if (stIn != null) stIn.Text = nIn.ToString();
            if (stFail != null) stFail.Text = nFail.ToString();
        }

        // ====================== 节点列表 ======================
        /// <summary>
        /// Rebuilds the peer rows from the engine's peer list, finds the selection again by Id,
        /// refreshes the peer side of the link card and lets RefreshLinkMode pick the scene.
        /// peerRates gets one entry per row, in the same order as peers.
        /// </summary>
        private void RenderPeers() {
            if (peerPanel == null || engine == null) return;
            List<Peer> list = engine.PeersSnapshot();
            // The selection follows the Id, not the index. If the selected peer moves from index 2
            // to 0, sel becomes 0; if it has gone, selId is cleared and sel becomes -1.
            if (selId != null) {
                sel = -1;
                for (int i = 0; i < list.Count; i++) if (list[i].Id == selId) { sel = i; break; }
                if (sel < 0) selId = null;
            } else if (sel >= list.Count) sel = -1;
            peerPanel.Children.Clear();
            // peerRates is rebuilt together with the rows, because each PeerRow call adds its own
            // rate label.
            peerRates.Clear();
            for (int i = 0; i < list.Count; i++) peerPanel.Children.Add(PeerRow(list[i], i));
            if (list.Count == 0) {
                peerPanel.Children.Add(new TextBlock {
                    Text = "房间内暂无其他用户\n把房间口令发给对方即可出现在这里", FontSize = 10.5, Foreground = Hex(CMute),
                    TextAlignment = TextAlignment.Center, LineHeight = 18, TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0)
                });
            }
            if (peerCount != null) peerCount.Text = list.Count.ToString();
            // The current peer is read only after sel has been fixed above, so the link card shows
            // the peer that is actually selected.
            Peer cur = CurPeer();
            if (cur != null) {
                if (lkPeerName != null) lkPeerName.Text = cur.Name;
                if (lkPeerInitial != null) lkPeerInitial.Text = Initial(cur.Name);
                if (lkPeerSub != null) lkPeerSub.Text = NodeSub(cur);
                // With no measured ping, the latency reads "往返 —".
                if (lkLatency != null) lkLatency.Text = cur.Ping > 0 ? "往返 " + cur.Ping + "ms" : "往返 —";
            }
            RefreshLinkMode();
            if (lkLocalSub != null && !string.IsNullOrEmpty(gateLocalIp)) lkLocalSub.Text = gateLocalIp;
        }

        /// <summary>
        /// One peer row: avatar in the peer's own colours, name and path line, and a state dot with
        /// the live rate under it. Click selects; dropping files on it selects and sends to it.
        /// </summary>
        private Border PeerRow(Peer p, int i) {
            // linked requires both online and a ready link. cur is decided by index at build time,
            // which holds because every change of selection rebuilds the rows.
            bool on = p.Online, linked = on && engine.LinkReady(p.Id), cur = i == sel;
            Border row = new Border {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 7, 8, 7), Margin = new Thickness(0, 0, 0, 4),
                BorderThickness = new Thickness(1), BorderBrush = cur ? Hex(CLineLit) : Brushes.Transparent,
                Background = cur ? Hex(CPanel2) : Brushes.Transparent, Cursor = Cursors.Hand, AllowDrop = true,
                Opacity = on ? 1 : 0.55, ToolTip = linked ? "已直连，可直接发送文件" : (on ? "在线，点选后确认连接" : "离线")
            };
            Grid g = new Grid();
            row.Child = g;
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border av = new Border {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(7), Background = Hex(p.Tint),
                BorderBrush = Hex(p.Ring), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center
            };
            av.Child = new TextBlock { Text = Initial(p.Name), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex(p.Fg), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            g.Children.Add(av);

            StackPanel txt = new StackPanel { Margin = new Thickness(9, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock { Text = p.Name, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex(CText), TextTrimming = TextTrimming.CharacterEllipsis });
            // The sub line is drawn in the signal colour only when the peer is linked.
            txt.Children.Add(new TextBlock { Text = on ? NodeSub(p) : "离线", FontSize = 9.5, Foreground = Hex(linked ? CSignal : CMute), FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(txt, 1);
            g.Children.Add(txt);

            StackPanel side = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The dot is the signal colour when linked, the accent colour when online and the
            // muted colour when offline.
            side.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Hex(linked ? CSignal : (on ? CAccent : CMute)), HorizontalAlignment = HorizontalAlignment.Right });
            TextBlock rate = new TextBlock { Text = "", FontSize = 9, Foreground = Hex(CSignal), FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            side.Children.Add(rate);
            peerRates.Add(rate);
            Grid.SetColumn(side, 2);
            g.Children.Add(side);

            // Hover colouring skips the selected row, so its highlight background stays.
            row.MouseEnter += (s, e) => { if (!cur) row.Background = Hex("#FF141B27"); };
            row.MouseLeave += (s, e) => { if (!cur) row.Background = Brushes.Transparent; };
            // The index i is only valid until the next RenderPeers, which rebuilds every row with
            // fresh indices.
            row.MouseLeftButtonUp += (s, e) => SelectPeer(i);
            // Only file drops are accepted. The border lights up, the effect is Copy, and the
            // event is marked handled.
            DragEventHandler over = (s, e) => {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                row.BorderBrush = Hex(CSignal); e.Effects = DragDropEffects.Copy; e.Handled = true;
            };
            row.DragEnter += over;
            row.DragOver += over;
            // Leaving the row puts the border back to the selection look.
            row.DragLeave += (s, e) => { row.BorderBrush = cur ? Hex(CLineLit) : Brushes.Transparent; };
            row.Drop += (s, e) => {
                e.Handled = true;
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return;
                // The peer is selected before AddFiles runs, so the selection is already this
                // row's peer when the files are added.
                SelectPeer(i);
                AddFiles(files);
            };
            return row;
        }

        /// <summary>
        /// Makes peers[idx] the current peer (an index out of range clears the selection), then
        /// redraws the peer column, the link scene and the task list for that peer.
        /// </summary>
        private void SelectPeer(int idx) {
            // sel and selId are set together, which lets the next RenderPeers find the same peer
            // again by Id.
            sel = (idx >= 0 && idx < peers.Count) ? idx : -1;
            selId = sel >= 0 ? peers[sel].Id : null;
            RenderPeers();
            RenderTasks();
        }

        /// <summary>
        /// Gate scene 4: no peer selected, or nobody in the room yet.
        /// </summary>
        private void ShowNoSelection() {
            // none separates an empty room from a room where nobody is selected, and it picks the
            // texts below.
            bool none = peers.Count == 0;
            if (gateNTitle != null) gateNTitle.Text = none ? "房间里还没有其他用户" : "还没有选择用户";
            if (gateNSub != null) gateNSub.Text = none
                ? "把房间口令「" + (roomLabel != null ? roomLabel.Text : "") + "」发给对方，对方用同一口令登录后会出现在左侧"
                : "在左侧点选一位用户，确认后与其直连收发文件";
            if (gateNInit != null) gateNInit.Text = "?";
            if (gateNName != null) gateNName.Text = "未选择";
            if (gateNRightSub != null) gateNRightSub.Text = none ? "等待加入" : "—";
            ShowGate(4);
            if (lkState != null) { lkState.Text = none ? "等待用户加入" : "未选择"; lkState.Foreground = Hex(CMute); lkDot.Background = Hex(CMute); }
            if (lkElapsed != null) lkElapsed.Text = "";
        }

        // ====================== 文字小工具 ======================
        /// <summary>
        /// First character of the trimmed name, upper-cased ("alice" gives "A"); empty gives "?".
        /// </summary>
        private static string Initial(string name) {
            // Null, empty or whitespace-only names give "?".
            if (string.IsNullOrEmpty(name) || name.Trim().Length == 0) return "?";
            string n = name.Trim();
            // When the first character is a high surrogate, two chars are taken, so a character
            // outside the BMP is not split in half.
            return n.Substring(0, char.IsHighSurrogate(n[0]) && n.Length > 1 ? 2 : 1).ToUpperInvariant();
        }

        /// <summary>
        /// Path label the engine keeps for the peer (for example "局域网 · 直连") plus the last
        /// round trip, such as "局域网 · 直连 · 2ms".
        /// </summary>
        private static string NodeSub(Peer p) {
            if (p == null) return "";
            // An empty Path shows "在线". The ping suffix is added only when Ping is above 0.
            return (string.IsNullOrEmpty(p.Path) ? "在线" : p.Path) + (p.Ping > 0 ? " · " + p.Ping + "ms" : "");
        }

        /// <summary>
        /// Time since the link came up: "03:12", or "1:03:12" from one hour on.
        /// </summary>
        private static string LinkAge(DateTime since) {
            TimeSpan d = DateTime.Now - since;
            // A negative span, which appears when since lies in the future, is clamped to zero.
            if (d < TimeSpan.Zero) d = TimeSpan.Zero;
            // Example: 3725 s gives TotalHours of about 1.03, so the text is "1:02:05". The
            // backslash escapes the colon in the custom TimeSpan format.
            return d.TotalHours >= 1 ? ((int)d.TotalHours) + ":" + d.ToString("mm\\:ss") : d.ToString("mm\\:ss");
        }

        // ====================== 自动更新弹窗 ======================
        /// <summary>
        /// States: 0 found (稍后 / 立即更新), 1 downloading with progress, 2 downloaded and staged
        /// (installs when FileLink exits), 3 failed. forceState shows one state for a screenshot.
        /// With shotPath the dialog saves a PNG of itself and shuts the app down; auto starts the
        /// download at once and, when it ends, saves the PNG and exits with code 0 (staged, so
        /// ApplyOnExit installs it) or 4 (failed).
        /// </summary>
        internal static void ShowUpdateDialog(AutoUpdate.Info info, string shotPath, int forceState, bool auto) {
            if (info == null) return;
            // Only one dialog is open at a time, but screenshot mode can always open one.
            if (updOpen && shotPath == null) return;
            updOpen = true;
            UiLog("更新弹窗 v" + info.Version + (shotPath != null ? " shot=" + shotPath : "") + (forceState >= 0 ? " state=" + forceState : "") + (auto ? " auto" : ""));

            // The main window is the owner only once it has loaded. Without an owner, the dialog
            // is centred on screen and gets its own taskbar button.
            Window owner = Application.Current != null ? Application.Current.MainWindow : null;
            if (owner != null && !owner.IsLoaded) owner = null;
            // The window has no frame and a transparent background, so only the rounded container
            // shows, and its height follows its content.
            Window w = new Window {
                Title = "FileLink 更新", Width = 452, SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
                Background = Brushes.Transparent, FontFamily = new FontFamily("Microsoft YaHei UI"),
                Owner = owner, ShowInTaskbar = owner == null,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            // The 14 px margin leaves a transparent edge around the rounded border.
            Border container = new Border { CornerRadius = new CornerRadius(14), Background = Hex("#FF121824"), BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1), Padding = new Thickness(24, 22, 24, 20), Margin = new Thickness(14) };
            w.Content = container;
            StackPanel cs = new StackPanel();
            container.Child = cs;

            Grid head = new Grid { Background = Brushes.Transparent };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The header drags the window. DragMove throws when the left button is not down, and
            // that exception is swallowed.
            head.MouseLeftButtonDown += delegate { try { w.DragMove(); } catch (Exception) { } };
            cs.Children.Add(head);
            Border ring = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = Hex("#FF10231F"), BorderBrush = Hex("#FF1D4A3C"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            ring.Child = new TextBlock { Text = "↑", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Hex(CSignal), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            head.Children.Add(ring);
            StackPanel ht = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            ht.Children.Add(new TextBlock { Text = "发现新版本 v" + info.Version, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Hex(CText), TextTrimming = TextTrimming.CharacterEllipsis });
            // The shown package size is ZipSize when it is above 0, and Size otherwise.
            ht.Children.Add(new TextBlock { Text = "当前 v" + AutoUpdate.MyVersion + " · 更新包 " + SizeText(info.ZipSize > 0 ? info.ZipSize : info.Size), FontSize = 10, Foreground = Hex(CMute), Margin = new Thickness(0, 3, 0, 0) });
            Grid.SetColumn(ht, 1);
            head.Children.Add(ht);

            cs.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(info.Note) ? "包含问题修复与稳定性改进。" : info.Note, FontSize = 11.5, Foreground = Hex(CDim), TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 15, 0, 0) });

            // —— 下载进度
            StackPanel prog = new StackPanel { Margin = new Thickness(0, 16, 0, 0), Visibility = Visibility.Collapsed };
            Grid track = new Grid { Height = 8 };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = Hex("#FF141C2A"), BorderBrush = Hex("#FF1E2838"), BorderThickness = new Thickness(1) });
            Border fill = new Border { CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0,
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(CSignal), (Color)ColorConverter.ConvertFromString(CAccent), 0) };
            track.Children.Add(fill);
            prog.Children.Add(track);
            TextBlock progText = new TextBlock { Text = "", FontSize = 10, Foreground = Hex(CDim), Margin = new Thickness(0, 7, 0, 0) };
            prog.Children.Add(progText);
            cs.Children.Add(prog);
            TextBlock stText = new TextBlock { Text = "", FontSize = 11, TextWrapping = TextWrapping.Wrap, LineHeight = 18, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
            cs.Children.Add(stText);

            // —— 按钮：次（稍后/取消下载/关闭）+ 主（立即更新/下载中/退出并安装/重试）
            Grid foot = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cs.Children.Add(foot);
            Border no = new Border { Height = 34, Width = 92, CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand, Background = Brushes.Transparent, BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0) };
            TextBlock noLabel = new TextBlock { Text = "稍后", FontSize = 12, Foreground = Hex(CDim), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            no.Child = noLabel;
            no.MouseEnter += delegate { no.Background = Hex(CPanel2); };
            no.MouseLeave += delegate { no.Background = Brushes.Transparent; };
            Grid.SetColumn(no, 1);
            foot.Children.Add(no);
            Border yes = new Border { Height = 34, Width = 118, CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(CSignal), (Color)ColorConverter.ConvertFromString("#FF2E7BFF"), 135) };
            TextBlock yesLabel = new TextBlock { Text = "立即更新", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex("#FF06121A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            yes.Child = yesLabel;
            Grid.SetColumn(yes, 2);
            foot.Children.Add(yes);

            // state and cancel are captured by all the closures below. The worker reads cancel
            // only through the lambda passed to Download.
            int state = 0;
            bool cancel = false;
            // For example, s = 3 shows the failure text in the danger colour and labels the
            // buttons 关闭 and 重试. For states 0 and 1 the status text is set but hidden.
            Action<int> setState = s => {
                state = s;
                prog.Visibility = s == 1 ? Visibility.Visible : Visibility.Collapsed;
                stText.Visibility = s >= 2 ? Visibility.Visible : Visibility.Collapsed;
                stText.Text = s == 2 ? "新版本已下载并校验通过，退出 FileLink 后自动安装并重启。" : "下载或校验失败，请检查网络后重试。";
                stText.Foreground = Hex(s == 3 ? CDanger : CSignal);
                noLabel.Text = s == 1 ? "取消下载" : (s == 3 ? "关闭" : "稍后");
                yesLabel.Text = s == 1 ? "下载中…" : (s == 2 ? "退出并安装" : (s == 3 ? "重试" : "立即更新"));
                // While downloading, the primary button is dimmed and shows an arrow cursor. Its
                // click handler also ignores clicks in that state.
                yes.Opacity = s == 1 ? 0.45 : 1.0;
                yes.Cursor = s == 1 ? Cursors.Arrow : Cursors.Hand;
            };
            Action<long, long> showProg = (a, b) => {
                // The percentage is capped at 100 and is 0 when the total is unknown.
                double pct = b > 0 ? Math.Min(100, a * 100.0 / b) : 0;
                // Before layout the track width is not yet known, so a 376 px width is assumed.
                // Example: 50 of 200 bytes gives 25%, a 94 px fill.
                fill.Width = Math.Round((track.ActualWidth > 4 ? track.ActualWidth : 376) * pct / 100.0, 1);
                // Until any bytes arrive, the text says it is connecting rather than showing 0%.
                progText.Text = a <= 0 ? "正在连接更新服务器…" : "下载中 " + (int)pct + "%  ·  " + SizeText(a) + " / " + SizeText(b);
            };
            // 截图：按窗口实际大小 96 DPI 渲染成 PNG（与 ShowNoticeForShot 相同）
            Action snap = () => {
                try {
                    w.UpdateLayout();
                    // The PNG is rendered at the window's own size at 96 DPI in Pbgra32, which
                    // keeps the transparent margin.
                    RenderTargetBitmap rtb = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(w);
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    using (FileStream fs = File.Create(shotPath)) { enc.Save(fs); }
                    UiLog("截图已保存：" + shotPath);
                } catch (Exception ex) { UiLog("截图失败：" + ex.Message); }
            };
            // later runs a on the UI thread once, after ms milliseconds; the timer stops itself on
            // its first tick.
            Action<int, Action> later = (ms, a) => {
                DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
                t.Tick += delegate { t.Stop(); a(); };
                t.Start();
            };
            Action<bool> finish = ok => {
                UiLog(ok ? "下载完成，已暂存，退出时安装" : (cancel ? "已取消下载" : "下载失败"));
                // A cancelled download returns to state 0 so it can be started again, and a
                // failure goes to state 3.
                setState(ok ? 2 : (cancel ? 0 : 3));
                if (!auto) return;
                // In auto mode, after 900 ms the dialog saves the PNG if asked, sets the exit code
                // (0 when staged, 4 otherwise), closes and shuts the app down.
                later(900, () => {
                    if (shotPath != null) snap();
                    Environment.ExitCode = ok ? 0 : 4;
                    w.Close();
                    if (Application.Current != null) Application.Current.Shutdown(Environment.ExitCode);
                });
            };
            Action start = () => {
                // A second start while a download is running is ignored.
                if (state == 1) return;
                cancel = false;
                // showProg(0, 0) shows the connecting text at once.
                setState(1); showProg(0, 0);
                UiLog("开始下载 v" + info.Version);
                // The download runs on a pool thread. Every UI change goes back through the
                // window's dispatcher.
                ThreadPool.QueueUserWorkItem(_ => {
                    bool ok = false; int lastPct = -1;
                    try {
                        ok = AutoUpdate.Download(info, (a, b) => {
                            // Progress is passed on only when the whole percentage changes, so the
                            // dispatcher gets at most about 101 updates.
                            int p = b > 0 ? (int)(a * 100 / b) : 0;
                            if (p == lastPct) return;
                            lastPct = p;
                            try { w.Dispatcher.BeginInvoke((Action)(() => showProg(a, b))); } catch (Exception) { }
                        }, () => cancel);
                    } catch (Exception ex) { UiLog("下载异常：" + ex.Message); }
                    // A download counts as successful only when it also left the update staged.
                    ok = ok && AutoUpdate.Staged;
                    try { w.Dispatcher.BeginInvoke((Action)(() => finish(ok))); } catch (Exception) { }
                });
            };

            // During a download the secondary button only requests cancellation; otherwise it
            // closes the dialog.
            no.MouseLeftButtonUp += delegate { if (state == 1) { cancel = true; return; } w.Close(); };
            // In state 0 or 3 the primary button starts the download, which covers both the first
            // try and a retry.
            yes.MouseLeftButtonUp += delegate {
                if (state == 1) return;
                if (state == 2) {
                    // 关掉弹窗再关主窗口（未完成任务仍会先确认）；消息循环结束后由 ApplyOnExit 安装
                    w.Close();
                    Window mw = Application.Current != null ? Application.Current.MainWindow : null;
                    // With no main window, the application is shut down directly.
                    if (mw != null) mw.Close(); else if (Application.Current != null) Application.Current.Shutdown();
                    return;
                }
                start();
            };
            // Escape behaves like the secondary button.
            w.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) { if (state == 1) cancel = true; else w.Close(); } };
            // Closing the window during a download sets the cancel flag, which the download polls.
            w.Closing += delegate { if (state == 1) cancel = true; };
            // Clearing updOpen on close lets a later call open the dialog again.
            w.Closed += delegate { updOpen = false; };

            w.Show();
            // Auto mode returns here, so its screenshot and exit happen in finish once the
            // download ends.
            if (auto) { start(); return; }
            if (shotPath == null) return;
            // 截图取证：按 forceState 摆出对应状态，截完退出
            int shotState = forceState < 0 ? 0 : (forceState > 3 ? 3 : forceState);
            setState(shotState);
            // The download state is staged at a fixed 42%: with Size 1000 it shows 420 of 1000
            // bytes. A fixed byte count stands in when Size is not positive.
            if (shotState == 1) { long sz = info.Size > 0 ? info.Size : 263168; later(300, () => showProg(sz * 42 / 100, sz)); }
            // After 1200 ms, enough for the staged state to be drawn, the dialog saves the PNG,
            // closes and shuts the app down. The exit code is not set on this path.
            later(1200, () => { snap(); w.Close(); if (Application.Current != null) Application.Current.Shutdown(); });
        }
    }
}
