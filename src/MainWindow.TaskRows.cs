/*
 * Builds the transfer list rows and their icon buttons, and turns each transfer's state string
 * into text and colors. It also handles picking or dropping files to send to the selected peer,
 * resumes transfers (connecting first when needed) and drives the periodic tick. Each built row
 * registers its live controls in rowRefs. OnTick then updates progress, bar color and meta text in
 * place on every tick. It calls RenderTasks only when some row's state string differs from the one
 * the row was built with. The tick also uses tickCount modulo 2, 4, 10, 12 and 18 to space out
 * slower refreshes of peers, link mode, elapsed time and ticker text.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Diagnostics;

namespace FileLinkUI
{
    public partial class MainWindow : Window
    {
        // ==========================================================
        //  任务列表 / 传输行
        // ==========================================================
        Border TaskRow(Xfer t)
        {
            // Read once at build time. The accent stripe below is added only if the task is
            // running now; a later change to or from "run" shows up only when OnTick sees the
            // state change and rebuilds the list.
            bool run = (t.State == "run");
            Border row = new Border();
            row.CornerRadius = new CornerRadius(10);
            row.Margin = new Thickness(0, 0, 0, 6);
            row.Background = Hex("#FF141B27");
            row.BorderBrush = Brushes.Transparent;
            row.BorderThickness = new Thickness(1);
            // The fixed 84 px height is split between the star-sized content row and the
            // auto-sized row that holds the progress bar.
            row.Height = 84;

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.Child = grid;

            Grid mg = new Grid();
            mg.Margin = new Thickness(10, 0, 8, 0);
            Grid.SetRow(mg, 0);
            grid.Children.Add(mg);
            // Four columns: a 42 px slot for the 38 px ring, the stretching name and meta text,
            // then the auto-sized state pill and action buttons.
            mg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            mg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            mg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 底部 5 px 进度条
            Grid barWrap = new Grid();
            // The 5 px bar sits vertically centered inside this 12 px strip, which keeps it clear
            // of the row's rounded bottom edge.
            barWrap.Height = 12;
            barWrap.Margin = new Thickness(10, 0, 10, 7);
            Grid.SetRow(barWrap, 1);
            grid.Children.Add(barWrap);
            ProgressBar bar = new ProgressBar();
            bar.Minimum = 0; bar.Maximum = 100;
            bar.Height = 5;
            bar.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(CSignal));
            bar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1E2838"));
            bar.BorderThickness = new Thickness(0);
            bar.VerticalAlignment = VerticalAlignment.Center;
            bar.IsIndeterminate = false;
            // Set unclamped here; OnTick later clamps the value to 0..100 before each update.
            bar.Value = t.Progress;
            barWrap.Children.Add(bar);

            // The ring is sized and given its initial state here, then OnTick calls Set on every
            // tick through the RowRef.
            RingCtl ringCtl = new RingCtl(38, t.State);
            ringCtl.Set(t.Progress, t.State, t.Accepted);
            Grid.SetColumn(ringCtl.Root, 0);
            mg.Children.Add(ringCtl.Root);

            StackPanel info = new StackPanel();
            info.Margin = new Thickness(12, 0, 10, 0);
            info.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(info, 1);
            mg.Children.Add(info);

            Grid nameRow = new Grid();
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border extTag = new Border();
            extTag.CornerRadius = new CornerRadius(4);
            extTag.Padding = new Thickness(4, 1, 4, 1);
            extTag.Background = Hex("#FF1E2838");
            extTag.VerticalAlignment = VerticalAlignment.Center;
            extTag.Margin = new Thickness(0, 0, 7, 0);
            extTag.Child = new TextBlock { Text = t.Ext, FontSize = 8.5, Foreground = Hex(CDim), FontFamily = new FontFamily("Consolas") };
            Grid.SetColumn(extTag, 0);
            nameRow.Children.Add(extTag);
            TextBlock nm = new TextBlock();
            nm.Text = t.Name;
            nm.FontSize = 12.5;
            nm.FontWeight = FontWeights.Bold;
            // A paused task's name is dimmed so it stands apart from active ones.
            nm.Foreground = Hex(t.State == "pause" ? CDim : CText);
            nm.TextTrimming = TextTrimming.CharacterEllipsis;
            nm.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(nm, 1);
            nameRow.Children.Add(nm);
            info.Children.Add(nameRow);

            TextBlock meta = new TextBlock();
            meta.Text = MetaText(t);
            meta.FontSize = 10;
            meta.Foreground = Hex(CMute);
            meta.Margin = new Thickness(0, 4, 0, 0);
            meta.TextTrimming = TextTrimming.CharacterEllipsis;
            meta.FontFamily = new FontFamily("Microsoft YaHei UI");
            info.Children.Add(meta);

            Border pill = new Border();
            pill.CornerRadius = new CornerRadius(6);
            pill.Padding = new Thickness(8, 3, 8, 3);
            pill.Background = Hex(StateBg(t));
            pill.VerticalAlignment = VerticalAlignment.Center;
            pill.Margin = new Thickness(0, 0, 10, 0);
            TextBlock plt = new TextBlock();
            plt.Text = StateLabel(t);
            plt.FontSize = 10;
            plt.FontWeight = FontWeights.Bold;
            plt.Foreground = Hex(StateFg(t));
            pill.Child = plt;
            Grid.SetColumn(pill, 2);
            mg.Children.Add(pill);

            StackPanel actions = new StackPanel();
            actions.Orientation = Orientation.Horizontal;
            actions.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actions, 3);
            mg.Children.Add(actions);

            // Picks at most one primary action by state. An accepted "wait" gets pause just like
            // "run", while an unaccepted "wait" gets none. Both "resume" and "fail" go through
            // ResumeTask, and "done" gets two buttons instead.
            if (t.State == "run" || (t.State == "wait" && t.Accepted))
                actions.Children.Add(IconBtn("M7 5h3.2v14H7zM13.8 5H17v14h-3.2z", "暂停", (s, e) => { engine.TogglePause(t); }));
            else if (t.State == "pause")
                actions.Children.Add(IconBtn("M8 5l11 7-11 7z", "继续", (s, e) => { engine.TogglePause(t); }));
            else if (t.State == "resume")
                actions.Children.Add(IconBtn("M8 5l11 7-11 7z", "续传", (s, e) => { ResumeTask(t); }));
            else if (t.State == "fail")
                actions.Children.Add(IconBtn("M12 5V2L8 6l4 4V7a5 5 0 1 1-5 5H5a7 7 0 1 0 7-7z", "重试", (s, e) => { ResumeTask(t); }));
            else if (t.State == "done") {
                // Checks that the file still exists before starting it, so a moved or deleted file
                // gives a toast naming it; any exception from the shell launch is also turned into
                // a toast.
                actions.Children.Add(IconBtn("M7 3h7l4 4v14H7zm7 1.5V8h3.5zM10 12h6v1.5h-6zm0 3h6v1.5h-6z", "打开文件", (s, e) => {
                    try {
                        if (!string.IsNullOrEmpty(t.LocalPath) && File.Exists(t.LocalPath))
                            Process.Start(t.LocalPath);
                        else Toast("文件已不存在：" + t.Name);
                    } catch { Toast("无法打开文件"); }
                }));
                // If the file exists, explorer's /select argument highlights it in its folder;
                // otherwise only the parent folder is opened. Any failure ends in the toast.
                actions.Children.Add(IconBtn("M3 6h6l2 2h10v10H3z M5.2 9.4h13.6v6.2H5.2z", "打开所在文件夹", (s, e) => {
                    try {
                        if (!string.IsNullOrEmpty(t.LocalPath) && File.Exists(t.LocalPath))
                            Process.Start("explorer.exe", "/select,\"" + t.LocalPath + "\"");
                        else
                            Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(t.LocalPath) + "\"");
                    } catch { Toast("无法打开目录"); }
                }));
            }
            // The close button is always added. Its tooltip reads as cancel for the active states
            // run, pause, wait and resume, and as remove-from-list for the rest.
            actions.Children.Add(IconBtn("M6.4 5 5 6.4 10.6 12 5 17.6 6.4 19 12 13.4 17.6 19 19 17.6 13.4 12 19 6.4 17.6 5 12 10.6z",
                (t.State == "run" || t.State == "pause" || t.State == "wait" || t.State == "resume") ? "取消传输" : "从列表移除",
                (s, e) => { bool wasResult = t.State == "done" || t.State == "fail"; engine.RemoveTask(t); Toast(wasResult ? "已从列表移除（已传文件不受影响）" : "已取消传输，并通知对方"); }));

            // The hover color is swapped back to the base background set when the row was created,
            // so the two literals must stay in step.
            row.MouseEnter += (s, e) => { row.Background = Hex("#FF19202E"); };
            row.MouseLeave += (s, e) => { row.Background = Hex("#FF141B27"); };

            // The 2 px stripe has no column set, so it lands in column 0 of the content grid,
            // hugging the left edge with a -1 margin.
            if (run) {
                Border accent = new Border();
                accent.Width = 2;
                accent.CornerRadius = new CornerRadius(1);
                accent.Background = Hex(CSignal);
                accent.HorizontalAlignment = HorizontalAlignment.Left;
                accent.Margin = new Thickness(-1, 10, 0, 10);
                accent.Opacity = 0.85;
                mg.Children.Add(accent);
            }

            // Registers the live controls for OnTick. Last records the state the row was built
            // with, which is how the tick detects that a rebuild is needed.
            rowRefs.Add(new RowRef { T = t, Ring = ringCtl, Bar = bar, Meta = meta, Pill = pill,
                                      PillText = plt, Name = nm, Last = t.State });
            return row;
        }

        // ==========================================================
        //  26×26 图标按钮
        // ==========================================================
        Border IconBtn(string pathData, string tip, MouseButtonEventHandler onClick)
        {
            // Returns a 26×26 rounded hit area; the path geometry is scaled uniformly into a 12×12
            // icon centered inside it.
            Border b = new Border();
            b.Width = 26; b.Height = 26;
            b.CornerRadius = new CornerRadius(7);
            b.Background = Brushes.Transparent;
            b.Cursor = Cursors.Hand;
            b.ToolTip = tip;
            b.Margin = new Thickness(2, 0, 0, 0);

            System.Windows.Shapes.Path p = new System.Windows.Shapes.Path();
            p.Data = Geometry.Parse(pathData);
            p.Fill = Hex(CMute);
            p.Width = 12; p.Height = 12;
            p.Stretch = Stretch.Uniform;
            p.HorizontalAlignment = HorizontalAlignment.Center;
            p.VerticalAlignment = VerticalAlignment.Center;
            b.Child = p;

            b.MouseEnter += (s, e) => { b.Background = Hex("#FF263042"); p.Fill = Hex(CText); };
            b.MouseLeave += (s, e) => { b.Background = Brushes.Transparent; p.Fill = Hex(CMute); };
            // Marking the event handled stops the click from bubbling to the row or other
            // ancestors before the callback runs.
            b.MouseLeftButtonUp += (s, e) => { e.Handled = true; onClick(s, e); };
            return b;
        }

        /// <summary>
        /// Shows size, direction and peer, then a state-specific tail. Size and Bytes are formatted
        /// with FmtBytes, while Speed is treated as MB/s.
        /// </summary>
        string MetaText(Xfer t)
        {
            string dir = t.Dir == 0 ? "发送给 " : "接收自 ";
            string txt = FmtBytes(t.Size) + "  ·  " + dir + t.Peer;
            if (t.State == "run") {
                // Worked example: Size 104857600 at Progress 40 gives done 41943040 and leaves
                // 62914560 bytes. At Speed 2 this is 62914560 / 2097152 = 30, shown as "30 秒". A
                // remainder of 200 s shows as ceil(200/60) = "4 分", and Speed 0 shows "0 秒".
                double done = t.Size * t.Progress / 100.0;
                double remain = t.Speed > 0 ? (t.Size - done) / (t.Speed * 1024.0 * 1024.0) : 0;
                string eta = remain < 60 ? Math.Ceiling(remain) + " 秒" : Math.Ceiling(remain / 60.0) + " 分";
                return txt + "  ·  " + t.Speed.ToString("0.0") + " MB/s  ·  剩余 " + eta;
            }
            // A resumable task shows the bytes already moved, plus its Err text when set, such as
            // the reason written by ResumeTask.
            if (t.State == "resume") return txt + "  ·  已传 " + FmtBytes(t.Bytes) + "  ·  " + (string.IsNullOrEmpty(t.Err) ? "等待续传" : t.Err);
            if (t.State == "wait")
                return t.Dir == 1
                    ? txt + (t.Accepted ? "  ·  已接受，正在建立直连（最长约 4 分钟）" : "  ·  等待你点接收")
                    : txt + (t.Accepted ? "  ·  对方已接受，正在建立直连（最长约 4 分钟）" : "  ·  等待对方确认接收");
            // The percentage is truncated by the int cast, so 99.9 displays as 99%.
            if (t.State == "pause") return txt + "  ·  已暂停于 " + (int)t.Progress + "%";
            if (t.State == "done") return txt + "  ·  SHA-256 校验一致  ·  " + t.Time;
            // Reached by "fail" and by any state not matched above; Err, when present, replaces
            // the default retry hint.
            return txt + "  ·  " + (string.IsNullOrEmpty(t.Err) ? "传输失败，可重试" : t.Err);
        }

        /// <summary>
        /// Maps the state to the pill label. Restored separates a resume that is waiting to be
        /// continued from one in progress. The default branch labels "fail" and any unknown state
        /// as a verification failure.
        /// </summary>
        static string StateLabel(Xfer t)
        {
            switch (t.State)
            {
                case "run":    return "传输中";
                case "resume": return t.Restored ? "待续传" : "续传中";
                case "wait":   return t.Dir == 1 ? (t.Accepted ? "建立直连" : "待接收") : (t.Accepted ? "建立直连" : "待确认");
                case "pause":  return "已暂停";
                case "done":   return "已完成";
                default:       return "校验失败";
            }
        }

        /// <summary>
        /// Returns ARGB pill backgrounds: the tinted states use a low alpha so the row color shows
        /// through, while an unaccepted "wait" uses an opaque neutral. Adding a state means
        /// updating this, StateLabel, StateFg and the bar color chain in OnTick together.
        /// </summary>
        static string StateBg(Xfer t)
        {
            switch (t.State)
            {
                case "run":    return "#1A22E3A6";
                case "resume": return "#1AFFB02E";
                case "wait":   return t.Accepted ? "#1AFFB02E" : "#FF1A2130";
                case "pause":  return "#1AFFB02E";
                case "done":   return "#1416A34A";
                default:       return "#1AFF5D6C";
            }
        }

        /// <summary>
        /// Text color for the pill, matching StateBg case by case, with the same default branch for
        /// failure and unknown states.
        /// </summary>
        static string StateFg(Xfer t)
        {
            switch (t.State)
            {
                case "run":    return CSignal;
                case "resume": return CWarn;
                case "wait":   return t.Accepted ? CWarn : CDim;
                case "pause":  return CWarn;
                case "done":   return "#FF4BD07E";
                default:       return CDanger;
            }
        }

        /// <summary>
        /// Validates that a peer exists and is selected before opening the dialog, so the user is
        /// not asked for files that cannot be sent.
        /// </summary>
        void PickFiles()
        {
            if (peers == null || peers.Count == 0) { Toast("房间内还没有其他节点，先把口令发给对方"); return; }
            if (sel < 0 || sel >= peers.Count) { Toast("先在左侧点选要发给谁，也可以把文件直接拖到那个人身上"); return; }
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "选择要发送的文件";
                dlg.Multiselect = true;
                dlg.CheckFileExists = true;
                dlg.CheckPathExists = true;
                dlg.Filter = "所有文件 (*.*)|*.*";
                dlg.FilterIndex = 1;
                dlg.RestoreDirectory = true;
                // Falls back to the desktop when the remembered folder is unset or gone; the
                // second check skips InitialDirectory entirely if even that is unusable.
                string initialDir = lastPickDir;
                if (string.IsNullOrEmpty(initialDir) || !Directory.Exists(initialDir))
                    initialDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                    dlg.InitialDirectory = initialDir;
                bool? ok = dlg.ShowDialog(this);
                // Cancelling or closing the dialog returns without sending anything.
                if (ok != true || dlg.FileNames == null || dlg.FileNames.Length == 0) return;
                // A failure to remember the folder is ignored so it never blocks sending the
                // picked files.
                try { lastPickDir = Path.GetDirectoryName(dlg.FileNames[0]); } catch { }
                AddFiles(dlg.FileNames);
            }
            catch (Exception ex)
            {
                Toast("打开文件选择器失败：" + ex.Message);
            }
        }

        void AddFiles(string[] files)
        {
            // The checks are repeated here because drops call this method directly without going
            // through PickFiles. Files go to the peer at index sel.
            if (peers.Count == 0) { Toast("房间内还没有其他节点，先把口令发给对方"); return; }
            if (sel < 0 || sel >= peers.Count) { Toast("先在左侧点选要发给谁，也可以把文件直接拖到那个人身上"); return; }
            engine.SendFiles(peers[sel].Id, files);
        }

        void ResumeTask(Xfer t)
        {
            // Null or finished tasks have nothing to resume.
            if (t == null || t.State == "done") return;
            // Checks run in order: signaling online, peer known, then peer online. Each failing
            // peer check stores a reason in Err and re-renders, so the row's meta text explains
            // why nothing happened.
            if (!engine.Online) { Toast("还在连接房间，等左下角显示「已连接」后再点续传"); return; }
            Peer peer = PeerById(t.PeerId);
            if (peer == null) { Toast("对方不在线：等左侧出现该用户后再点续传"); t.Err = "等待对方上线后再续传"; RenderTasks(); return; }
            if (!peer.Online) { Toast("对方已离线：等左侧该用户重新上线后再点续传"); t.Err = "对方离线，等其上线后续传"; RenderTasks(); return; }

            // 没和该用户直连 → 先自动连上，连上后再续传
            if (!engine.LinkReady(t.PeerId)) {
                // Without a direct link, selects the peer if needed, parks the task in
                // resumeAfterLink, resets the gate flags and starts connecting instead of retrying
                // now.
                int idx = peers.IndexOf(peer);
                if (idx >= 0 && idx != sel) SelectPeer(idx);
                resumeAfterLink = t;
                gateBusy = false; gateFailShown = false; gatePeer = null;
                RefreshLinkMode();
                t.Err = "正在连接 " + peer.Name + "，连上后自动续传";
                RenderTasks();
                StartConnect();
                AddTicker("续传：先连接 " + peer.Name + "，连上后自动接着传");
                return;
            }

            // Any parked resume is cleared because this task is retried directly over the ready
            // link.
            resumeAfterLink = null;
            engine.Retry(t);
            AddTicker("继续续传：" + t.Name);
        }

        /// <summary>
        /// Removes only finished tasks of the selected peer and reports how many went. Tasks for
        /// other peers and unfinished ones stay.
        /// </summary>
        void ClearDone()
        {
            Peer peer = CurPeer();
            if (peer == null) { Toast("先在左侧选择一位用户"); return; }
            var all = engine.Snapshot();
            int c = 0;
            for (int i = 0; i < all.Count; i++)
                if (all[i].PeerId == peer.Id && all[i].State == "done") { engine.RemoveTask(all[i]); c++; }
            Toast(c == 0 ? "没有已完成的任务" : "已清理 " + c + " 条已完成记录");
        }

        void OnTaskDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops highlight the card and allow a copy effect; other drag data is left
            // to default handling.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) { if (taskCard != null) taskCard.BorderBrush = Hex(CSignal); e.Effects = DragDropEffects.Copy; e.Handled = true; }
        }

        void OnTaskDragLeave(object sender, DragEventArgs e)
        {
            if (taskCard != null) taskCard.BorderBrush = Hex(CLine);
        }

        void OnTaskDrop(object sender, DragEventArgs e)
        {
            // The highlight is reset first so the border recovers even when the drop carries no
            // files; sending goes through AddFiles and its checks.
            if (taskCard != null) taskCard.BorderBrush = Hex(CLine);
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0) AddFiles(files);
            e.Handled = true;
        }

        void OnTick(object sender, EventArgs e)
        {
            // Counted before the engine null check so the cadence keeps advancing during startup.
            tickCount++;
            if (engine == null) return;
            TickGate();
            if (tickCount % 4 == 0) {
                var sb = new StringBuilder(peers.Count);
                // Builds a link signature, one character per peer: for three peers with only the
                // second linked it reads "010". The peer list is re-rendered only when this string
                // changes.
                for (int i = 0; i < peers.Count; i++) sb.Append(engine.LinkReady(peers[i].Id) ? '1' : '0');
                if (sb.ToString() != peerLinkSig) { peerLinkSig = sb.ToString(); RenderPeers(); }
            }
            Peer cur = (sel >= 0 && sel < peers.Count) ? peers[sel] : null;
            bool curReady = cur != null && engine.LinkReady(cur.Id);
            // When the selected peer has no link and no gate attempt is running, every second tick
            // selects the first linked peer and announces it. Once it is selected curReady becomes
            // true, so the announcement is not repeated.
            if (!gateBusy && !curReady && tickCount % 2 == 0) {
                for (int i = 0; i < peers.Count; i++)
                    if (engine.LinkReady(peers[i].Id)) { String nm = peers[i].Name; SelectPeer(i); Toast("已与 " + nm + " 建立直连"); AddTicker("对方已连接：" + nm); break; }
            }
            if ((tickCount % 12 == 0) && !gateBusy && sel >= 0) RefreshLinkMode();

            // 当前速度
            Peer curSpd = (sel >= 0 && sel < peers.Count) ? peers[sel] : null;
            double spd = curSpd != null ? engine.SpeedOf(curSpd.Id) : 0.0;
            if (lkSpeed != null) lkSpeed.Text = spd.ToString("0.0");
            if (spark != null) { spark.SetBaseline(curSpd != null); spark.Push(spd); }
            // peerRates is indexed alongside peers, so the loop stops at the shorter list. Rates
            // of 0.05 or below show blank.
            for (int i = 0; i < peers.Count && i < peerRates.Count; i++) {
                double r = engine.SpeedOf(peers[i].Id);
                peerRates[i].Text = r > 0.05 ? "↑ " + r.ToString("0.0") + "MB/s" : "";
            }

            bool changed = false;
            // Updates each row in place rather than rebuilding, keeping the list cheap to refresh
            // on every tick.
            foreach (var x in rowRefs) {
                Xfer t = x.T;
                x.Ring.Set(t.Progress, t.State, t.Accepted);
                if (x.Bar != null) {
                    // Clamped so out-of-range progress such as -3 or 120 shows as 0 or 100.
                    x.Bar.Value = t.Progress < 0 ? 0 : (t.Progress > 100 ? 100 : t.Progress);
                    // Bar color by state: warning for pause and accepted wait, danger for fail,
                    // green for done, signal color otherwise.
                    string barColor = t.State == "pause" ? CWarn : (t.State == "wait" && t.Accepted ? CWarn : (t.State == "fail" ? CDanger : (t.State == "done" ? "#FF4BD07E" : CSignal)));
                    x.Bar.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(barColor));
                }
                x.Meta.Text = MetaText(t);
                if (x.Last != t.State) { x.Last = t.State; changed = true; }
            }
            // A state change needs a full rebuild because the action buttons, pill and accent
            // stripe are only set when a row is built.
            if (changed) RenderTasks();

            // 流量信息刷新
            if (lkTraffic != null) {
                // Shows transferred over total bytes for the selected peer, or totals across all
                // peers when none is selected.
                lkTraffic.Text = curSpd != null
                    ? FmtBytes(engine.BytesOf(curSpd.Id)) + " / " + FmtBytes(engine.SizeOf(curSpd.Id))
                    : FmtBytes(engine.TotalBytes()) + " / " + FmtBytes(engine.TotalSize());
            }
            if (tickCount % 10 == 0 && lkElapsed != null) {
                Peer selPeer = (sel >= 0 && sel < peers.Count) ? peers[sel] : null;
                Link cl = selPeer != null ? engine.GetLink(selPeer.Id) : null;
                lkElapsed.Text = cl != null ? ("· " + LinkAge(cl.Since)) : "";
            }
            if (tickCount % 18 == 0 && tickerLog.Count > 0) {
                // Rotates through the ticker messages every 18 ticks, wrapping around: with 3
                // messages, index 2 moves to 0.
                tickerIndex = (tickerIndex + 1) % tickerLog.Count;
                if (lkTicker != null) lkTicker.Text = tickerLog[tickerIndex];
            }

            if (statusLeft != null) {
                // Online shows room and listen port; offline shows the engine's last error after
                // the retry notice.
                statusLeft.Text = engine.Online
                    ? ("已连接 · 端到端加密 · 房间 " + engine.Room + " · 监听 :" + engine.ListenPort)
                    : ("信令未连接 · 正在重试 " + engine.LastError);
            }
            if (statusRight != null) statusRight.Text = engine.Online ? ("在线节点 " + peers.Count + " · v" + AutoUpdate.MyVersion) : "离线 · v" + AutoUpdate.MyVersion;
        }
    }
}
