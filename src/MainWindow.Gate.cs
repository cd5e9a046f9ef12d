/*
 * Drives the center connection gate. RefreshLinkMode reads the selected peer and the engine's link
 * state, then picks one scene through ShowGate. StartConnect, CancelConnect, FinishConnect and
 * HangupLink first change the shared fields gatePeer, gateBusy, gateRemote and gateFailShown, and
 * then call back into RefreshLinkMode. Each TickGate call eases the progress bar toward a target
 * set by the engine's stage, and ends an attempt on success, on the peer going offline, or on
 * timeout. A transfer held in resumeAfterLink is retried once the link to its peer is ready.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;

namespace FileLinkUI
{
    public partial class MainWindow : Window
    {
        /*
         * The center stage carries the connection gate:
         *   - local node (left) + target node (right) with 「确认连接」 / 「取消」 while idle,
         *   - 「正在建立直连」 + percentage progress bar while the link is being set up
         *     (the UI polls the engine's link-stage, so the bar moves through the real steps),
         *   - failures shown inline.
         */

        private Grid BuildGateNone()
        {
            // Three columns hold the local node (0), the middle stack (1) and the target node (2).
            // The middle stack has three rows: title, dash-badge-dash track, and wrapping
            // subtitle. ShowGate shows this frame only in mode 4.
            Grid g=GateFrame(); gateNone=g;
            StackPanel loc=GateLocalNode(); Grid.SetColumn(loc,0); g.Children.Add(loc);
            Grid mid=new Grid{VerticalAlignment=VerticalAlignment.Center}; Grid.SetColumn(mid,1); g.Children.Add(mid);
            mid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            mid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            mid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            gateNTitle=new TextBlock{Text="还没有选择用户",FontSize=12,FontWeight=FontWeights.Bold,Foreground=Hex(CDim),HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,0,0,8)};
            Grid.SetRow(gateNTitle,0); mid.Children.Add(gateNTitle);
            Grid track=new Grid{Height=26}; Grid.SetRow(track,1); mid.Children.Add(track);
            track.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            track.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            track.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            track.Children.Add(GateDash(0,"#FF232C3C"));
            Border badge=GateMark("…","#FF232C3C","#FF121824",CMute,26); Grid.SetColumn(badge,1); track.Children.Add(badge);
            Rectangle dash1=GateDash(1,"#FF232C3C"); Grid.SetColumn(dash1,2); track.Children.Add(dash1);
            gateNSub=new TextBlock{Text="",FontSize=9.5,Foreground=Hex(CMute),TextAlignment=TextAlignment.Center,
                HorizontalAlignment=HorizontalAlignment.Center,MaxWidth=430,TextWrapping=TextWrapping.Wrap,LineHeight=15,Margin=new Thickness(0,8,0,0)};
            Grid.SetRow(gateNSub,2); mid.Children.Add(gateNSub);
            // GateNode hands back its initial, name and subtitle text blocks through out
            // parameters, so later code can rewrite them via the gateN* fields without walking the
            // tree.
            TextBlock initial,nameTb,subTb; StackPanel rt=GateNode("未选择","—","#FF232C3C","#FF11161F",CMute,false,false,out initial,out nameTb,out subTb);
            Grid.SetColumn(rt,2); g.Children.Add(rt);
            gateNInit=initial; gateNName=nameTb; gateNRightSub=subTb;
            return g;
        }
        /// <summary>
        /// Mode 0 is the confirm card, 1 progress, 2 failure, 3 linked content (gate hidden,
        /// content, footer, hang-up and spark shown), and 4 the no-selection frame. The frame
        /// linkGate stays visible for every mode except 3.
        /// </summary>
        private void ShowGate(int mode)
        {
            // gateConfirm acts as the marker that the gate has been built; before that nothing is
            // touched.
            if(gateConfirm==null)return;
            gateConfirm.Visibility=mode==0?Visibility.Visible:Visibility.Collapsed;
            gateProg.Visibility=mode==1?Visibility.Visible:Visibility.Collapsed;
            gateFail.Visibility=mode==2?Visibility.Visible:Visibility.Collapsed;
            if(gateNone!=null)gateNone.Visibility=mode==4?Visibility.Visible:Visibility.Collapsed;
            if(linkGate!=null)linkGate.Visibility=mode==3?Visibility.Collapsed:Visibility.Visible;
            if(linkContent!=null)linkContent.Visibility=mode==3?Visibility.Visible:Visibility.Collapsed;
            if(linkFoot!=null)linkFoot.Visibility=mode==3?Visibility.Visible:Visibility.Collapsed;
            if(lkHangup!=null)lkHangup.Visibility=mode==3?Visibility.Visible:Visibility.Collapsed;
            if(spark!=null)spark.Root.Visibility=mode==3?Visibility.Visible:Visibility.Collapsed;
            TouchLocalSubs();
        }
        /// <summary>
        /// Fills every local-node subtitle with the local IP. The IP is fetched from the engine on
        /// first use and cached in gateLocalIp.
        /// </summary>
        private void TouchLocalSubs()
        {
            if(gateLocalSubs.Count==0)return;
            if(string.IsNullOrEmpty(gateLocalIp)){
                // Any failure from the engine is swallowed; the fallback below then supplies a
                // placeholder label instead.
                try{ if(engine!=null)gateLocalIp=engine.LocalIp(); }catch(Exception){}
                if(string.IsNullOrEmpty(gateLocalIp))gateLocalIp="本机";
            }
            for(int i=0;i<gateLocalSubs.Count;i++)if(gateLocalSubs[i]!=null)gateLocalSubs[i].Text=gateLocalIp;
        }
        private void SetGateProgress(double pct)
        {
            // Clamps to 0..100 first, so callers may pass raw eased values.
            if(pct<0)pct=0; if(pct>100)pct=100;
            if(gateBarFill!=null){
                // Before layout the track's ActualWidth is 0, so 260 is used. For example, 50% on
                // a 300-wide track gives 150, and 50% before layout gives 130.
                double w=260; if(gateBarTrack!=null && gateBarTrack.ActualWidth>4)w=gateBarTrack.ActualWidth;
                gateBarFill.Width=Math.Round(w*pct/100.0,1);
            }
            // The label truncates rather than rounds, so 49.7 shows as 49%.
            if(gatePPct!=null)gatePPct.Text=((int)pct)+"%";
        }
        /// <summary>
        /// Chips below the stage index are styled as done, the chip at the stage as current, and
        /// later chips as pending. Entries whose chip or label is null are skipped.
        /// </summary>
        private void SetGateChips(int stage)
        {
            for(int i=0;i<gateChips.Length;i++){
                if(gateChips[i]==null||gateChipLabels[i]==null)continue;
                if(i<stage){ gateChips[i].Background=Hex("#FF10231F");gateChipLabels[i].Foreground=Hex(CSignal); }
                else if(i==stage){ gateChips[i].Background=Hex("#FF1B2740");gateChipLabels[i].Foreground=Hex(CText); }
                else{ gateChips[i].Background=Hex("#FF141C2A");gateChipLabels[i].Foreground=Hex(CMute); }
            }
        }

        /// <summary>
        /// Returns null when sel is out of range, including -1 for no selection.
        /// </summary>
        private Peer CurPeer(){ return sel>=0&&sel<peers.Count?peers[sel]:null; }
        /// <summary>
        /// Linear scan returning the first peer with a matching Id. A null or empty id returns null
        /// without scanning.
        /// </summary>
        private Peer PeerById(string id)
        {
            if(string.IsNullOrEmpty(id))return null;
            for(int i=0;i<peers.Count;i++)if(peers[i].Id==id)return peers[i];
            return null;
        }

        /* ---- the gate: link-mode decides which scene fills the center ---- */
        private void RefreshLinkMode()
        {
            // Scenes are checked in priority order: no selection, linked, incoming attempt, own
            // attempt in progress, failure shown, then the idle confirm card.
            if(gateConfirm==null)return;
            Peer p=CurPeer();
            if(p==null){ ShowNoSelection(); return; }
            bool linked=engine.LinkReady(p.Id);
            if(linked){
                // Gate state is cleared only if it belongs to this peer; an attempt tied to
                // another peer is left alone.
                if(gatePeer==p.Id){ gateBusy=false; gateRemote=false; gatePeer=null; }
                gateFailShown=false;
                ShowGate(3);
                if(lkState!=null){ lkState.Text="已直连"; lkState.Foreground=Hex(CSignal); lkDot.Background=Hex(CSignal); }
                if(resumeAfterLink!=null && resumeAfterLink.PeerId==p.Id){
                    // resumeAfterLink is cleared before Retry, so a later refresh cannot retry the
                    // same transfer a second time.
                    Xfer r=resumeAfterLink; resumeAfterLink=null;
                    if(r.State!="done"){ engine.Retry(r); Toast("已连接，开始续传："+r.Name); AddTicker("接着续传："+r.Name); }
                }
                return;
            }
            // The user switched away from a peer with an outgoing attempt running, so that attempt
            // is cancelled. CancelConnect calls RefreshLinkMode again, and because gateBusy is
            // false by then, it does not loop.
            if(gateBusy && gatePeer!=null && gatePeer!=p.Id)CancelConnect();
            // WE are being asked: show the waiting scene,
            // walk the same stages, and never draw the confirm card or offer 确认连接.
            if(!gateBusy){
                // Drops a stale incoming scene when it belongs to a different peer or the engine
                // no longer reports the remote attempt.
                if(gateRemote && (gatePeer!=p.Id || !engine.RemoteEngaged(p.Id)))LeaveRemoteGate();
                if(engine.RemoteEngaged(p.Id)){ EnterRemoteGate(p); return; }
            }
            if(gateBusy && gatePeer==p.Id){
                ShowGate(1);
                if(lkState!=null){ lkState.Text="连接中"; lkState.Foreground=Hex(CWarn); lkDot.Background=Hex(CWarn); }
                return;
            }
            // After a failure, gatePeer is kept, which keeps the failure card tied to that peer
            // until a cancel or a new attempt.
            if(gateFailShown && gatePeer==p.Id){
                if(gateFName!=null)gateFName.Text=p.Name; if(gateFInit!=null)gateFInit.Text=Initial(p.Name);
                if(gateFSub!=null)gateFSub.Text=p.Online?NodeSub(p):"离线";
                ShowGate(2);
                if(lkState!=null){ lkState.Text="连接失败"; lkState.Foreground=Hex(CDanger); lkDot.Background=Hex(CDanger); }
                return;
            }
            gateCInit.Text=Initial(p.Name); gateCName.Text=p.Name; gateCSub.Text=p.Online?NodeSub(p):"离线";
            if(gateCHint!=null)gateCHint.Text=
                (resumeAfterLink!=null && resumeAfterLink.PeerId==p.Id)
                    ?("连上后自动续传「"+resumeAfterLink.Name+"」，断点 "+((int)resumeAfterLink.Progress)+"%")
                    : (p.Online?"确认后只在本机与对方之间直连，文件不经过服务器中转":"对方离线，等其上线后再连接");
            // The dimmed opacity and arrow cursor are visual only; StartConnect does its own
            // Online check.
            gateOk.Opacity=p.Online?1:0.45;
            gateOk.Cursor=p.Online?Cursors.Hand:Cursors.Arrow;
            gateOkLabel.Text=p.Online?"确认连接":"对方离线";
            ShowGate(0);
            if(lkState!=null){ lkState.Text=p.Online?"待连接":"对方离线"; lkState.Foreground=Hex(CMute); lkDot.Background=Hex(CMute); }
        }

        /* the other node is punching us — show their wait, walk the same stages,
         * never the confirm card. The bar moves on the same timebase as our own gate. */
        private void EnterRemoteGate(Peer p)
        {
            // "fresh" is true only when entering the remote scene, or when switching to another
            // peer. Repeated refreshes then keep the bar's start time and value instead of
            // restarting from 0.
            bool fresh=(!gateRemote || gatePeer!=p.Id);
            // gateBusy is forced to false so TickGate takes the remote branch, not the outgoing
            // one.
            gateRemote=true; gatePeer=p.Id; gateBusy=false; gateFailShown=false;
            if(fresh){ gateSince=DateTime.Now; gateShown=0; SetGateProgress(0); SetGateChips(0); AddTicker("对方正在连接你："+p.Name); Crash.Note("界面切到「对方连接中」："+p.Name); }
            if(gatePName!=null)gatePName.Text=p.Name;
            if(gatePInit!=null)gatePInit.Text=Initial(p.Name);
            if(gatePSub!=null)gatePSub.Text=NodeSub(p);
            if(gatePStep!=null && fresh)gatePStep.Text="对方正在连接你，正在配合穿透 NAT…";
            ShowGate(1);
            if(lkState!=null){ lkState.Text="对方连接中"; lkState.Foreground=Hex(CWarn); lkDot.Background=Hex(CWarn); }
        }
        private void LeaveRemoteGate()
        {
            if(gateRemote)Crash.Note("「对方连接中」结束："+(gatePeer==null?"?":gatePeer));
            // Clears only the remote marker and bar value; gateBusy and gateFailShown are left as
            // they are.
            gateRemote=false; gatePeer=null; gateShown=0;
        }

        private void StartConnect()
        {
            Peer p=CurPeer(); if(p==null)return;
            if(!p.Online){ Toast("对方已离线，无法连接"); return; }
            // All gate state is set and the progress scene shown before engine.Engage. That way a
            // tick running right after sees an active outgoing attempt for this peer.
            gatePeer=p.Id; gateBusy=true; gateRemote=false; gateFailShown=false;
            gateSince=DateTime.Now; gateShown=0;
            SetGateProgress(0); SetGateChips(0);
            if(gatePStep!=null)gatePStep.Text="正在交换地址与网络类型…";
            if(gatePName!=null)gatePName.Text=p.Name;
            if(gatePInit!=null)gatePInit.Text=Initial(p.Name);
            if(gatePSub!=null)gatePSub.Text=NodeSub(p);
            ShowGate(1);
            if(lkState!=null){ lkState.Text="连接中"; lkState.Foreground=Hex(CWarn); lkDot.Background=Hex(CWarn); }
            engine.Engage(p.Id);
            AddTicker("正在连接 "+p.Name+" …");
        }

        private void HangupLink()
        {
            Peer p=CurPeer(); if(p==null)return;
            if(!engine.LinkReady(p.Id)){ RefreshLinkMode(); return; }
            // The transfer list is scanned only to choose the wording: the warning text is used
            // when any transfer to this peer is in the "run" state.
            bool busy=false; var all=engine.Snapshot();
            for(int i=0;i<all.Count;i++){ Xfer x=all[i]; if(x.PeerId==p.Id && x.State=="run"){ busy=true; break; } }
            string nm=p.Name;
            ShowAsk("断开直连",busy?"与 "+nm+" 的直连将断开，正在传输的文件会停在当前位置。":"确认断开与 "+nm+" 的直连？",
                "已传部分保留断点，重新连接「"+nm+"」后可继续；断开期间不会自动重连。",
                "断开",true,delegate{
                    engine.Hangup(p.Id);
                    Toast("已断开与 "+nm+" 的直连"); AddTicker("已断开："+nm);
                    RefreshLinkMode();
                });
        }

        private void CancelConnect()
        {
            // Disengage is called while gatePeer still holds the id; the field is cleared
            // afterwards.
            if(gatePeer!=null)engine.Disengage(gatePeer);
            bool wasRemote=gateRemote;
            gateRemote=false; gateBusy=false; gateFailShown=false;
            string pid=gatePeer; gatePeer=null;
            // A pending resume is dropped together with its error text, so an explicit cancel does
            // not resume later.
            if(resumeAfterLink!=null){ resumeAfterLink.Err=null; resumeAfterLink=null; }
            // PeerById is looked up after the fields are cleared; if the peer is gone, the name
            // part is empty.
            if(pid!=null)AddTicker((wasRemote?"已取消配合连接 ":"已取消连接 ")+(PeerById(pid)!=null?PeerById(pid).Name:""));
            RefreshLinkMode();
        }

        private void FinishConnect(bool ok,string msg)
        {
            // pid is captured first, because the success path clears gatePeer and the failure path
            // passes pid to the trace and to Disengage.
            string pid=gatePeer; gateBusy=false;
            if(ok){
                gateFailShown=false;
                gatePeer=null;
                // Stage 3 marks chip indices 0 to 2 as done.
                SetGateProgress(100); SetGateChips(3);
                if(gatePStep!=null)gatePStep.Text="直连已建立";
                Peer p=PeerById(pid);
                Toast("已与 "+(p!=null?p.Name:"对方")+" 建立直连");
                if(p!=null)AddTicker("直连已建立："+p.Name);
                if(resumeAfterLink!=null){
                    // resumeAfterLink is cleared even when it belongs to another peer; in that
                    // case it is dropped without a retry.
                    Xfer r=resumeAfterLink; resumeAfterLink=null;
                    if(r.PeerId==pid && r.State!="done"){ engine.Retry(r); Toast("已连接，开始续传："+r.Name); AddTicker("接着续传："+r.Name); }
                }
            }else{
                // gatePeer is kept on failure, so RefreshLinkMode can match it and show the
                // failure card.
                gateFailShown=true;
                if(gateFMsg!=null)gateFMsg.Text=msg;
                if(pid!=null)PunchTrace.Ev(pid,"ui_fail","why",msg==null?"":msg);
                if(pid!=null)engine.Disengage(pid);
            }
            RefreshLinkMode();
        }

        /* drives the 「正在建立直连」 bar from the engine's real step */
        private void TickGate()
        {
            // Incoming attempt branch. It ends if the peer disappears, goes offline or stops
            // engaging, and it hands over to the linked scene once the link is ready.
            if(gateRemote && gatePeer!=null){
                Peer remotePeer=PeerById(gatePeer);
                if(remotePeer==null || !remotePeer.Online || !engine.RemoteEngaged(gatePeer)){ LeaveRemoteGate(); RefreshLinkMode(); return; }
                if(engine.LinkReady(gatePeer)){ RefreshLinkMode(); return; }
                int st=engine.LinkStage(gatePeer);
                double el=(DateTime.Now-gateSince).TotalSeconds;
                // The target depends on the stage. Stage 0 goes from 6 up to 24 (20 s gives 11).
                // Stage 1 goes from 24 up to 88 (100 s gives 60). Stage 2 is 92. For stages 0 and
                // 1 the target keeps growing with elapsed time.
                double tgt=st==2?92:(st==1?Math.Min(88,24+el*0.36):Math.Min(24,6+el*0.25));
                // Each tick closes 35% of the remaining gap: from 0 toward 92, the bar reads 32.2,
                // then 53.1.
                gateShown+=(tgt-gateShown)*0.35;
                // If the target falls, for example when the stage goes back, the value is clamped
                // down to it rather than kept higher.
                if(gateShown>tgt)gateShown=tgt; if(gateShown<0)gateShown=0;
                SetGateProgress(gateShown); SetGateChips(st);
                if(gatePStep!=null){
                    if(el>120)gatePStep.Text="对方仍在连接，网络限制较强，继续配合穿透（最长 3 分钟）…";
                    else if(el>45)gatePStep.Text="对方仍在连接，网络限制较强，继续配合穿透…";
                    else gatePStep.Text=(st==2?"正在加密握手与身份校验…":(st==1?"对方已发起，正在配合穿透 NAT…":"对方正在连接你，正在交换地址…"));
                }
                if(gatePSub!=null)gatePSub.Text=NodeSub(remotePeer);
                // The incoming scene gives up after 210 seconds with no failure card; it just
                // returns to whatever scene RefreshLinkMode picks.
                if(el>210){ LeaveRemoteGate(); RefreshLinkMode(); }
                return;
            }
            if(!gateBusy || gatePeer==null)return;
            Peer p=PeerById(gatePeer);
            // The peer vanishing or going offline mid-attempt counts as a failure with an inline
            // message.
            if(p==null || !p.Online){
                FinishConnect(false,"对方已离线，连接中断。");
                return;
            }
            int stage=engine.LinkStage(gatePeer);
            double elapsed=(DateTime.Now-gateSince).TotalSeconds;
            // Either the engine's ready flag or a stage of 3 or more ends the attempt as a
            // success, before any bar math runs.
            if(engine.LinkReady(gatePeer) || stage>=3){ FinishConnect(true,null); return; }
            double target=stage==2?92:(stage==1?Math.Min(88,24+elapsed*0.36):Math.Min(24,6+elapsed*0.25));
            gateShown+=(target-gateShown)*0.35;
            if(gateShown>target)gateShown=target; if(gateShown<0)gateShown=0;
            SetGateProgress(gateShown); SetGateChips(stage);
            if(gatePStep!=null){
                if(elapsed>120)gatePStep.Text="网络限制较强，仍在尝试穿透（最长 3 分钟）…";
                else if(elapsed>45)gatePStep.Text="网络限制较强，仍在尝试穿透…";
                else gatePStep.Text=(stage==2?"正在加密握手与身份校验…":(stage==1?"正在穿透 NAT，建立直连通道…":"正在交换地址与网络类型…"));
            }
            if(gatePSub!=null&&p!=null)gatePSub.Text=NodeSub(p);
            // The outgoing attempt fails after 180 seconds, which matches the three-minute wording
            // shown after 120 seconds.
            if(elapsed>180)FinishConnect(false,"尝试 3 分钟仍未建立直连。\n双方网络限制较强时可稍后重试，或改用手机热点再连一次。");
        }

        /* ============ node helpers ============ */

        /* name label of a node column: second entry of the column's stack */
        private TextBlock FindNodeLabel(Grid nodeCol)
        {
            // Expects the layout built by BuildNode: a StackPanel as the column's first child,
            // holding orb, name and subtitle in that order.
            StackPanel sp=nodeCol.Children[0] as StackPanel;
            if(sp!=null&&sp.Children.Count>1)return sp.Children[1] as TextBlock;
            return null;
        }

        private Grid BuildNode(string name,bool isLocal,out TextBlock sub)
        {
            StackPanel sp=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            Grid col=new Grid();
            col.Children.Add(sp);
            // Local nodes go in column 0 and remote nodes in column 2, matching the gate's
            // three-column frame.
            Grid.SetColumn(col,isLocal?0:2);
            col.HorizontalAlignment=HorizontalAlignment.Center;

            Grid orb=new Grid{Width=54,Height=54,HorizontalAlignment=HorizontalAlignment.Center};
            sp.Children.Add(orb);
            Ellipse pulse=null;
            if(!isLocal){
                // Only the remote node pulses. A ring grows from 1x to 1.45x while fading from
                // 0.55 to 0, repeating every 2.2 seconds.
                pulse=new Ellipse{Width=54,Height=54,Stroke=Hex("#5522E3A6"),StrokeThickness=1,
                    RenderTransformOrigin=new Point(0.5,0.5)};
                ScaleTransform st=new ScaleTransform(1,1); pulse.RenderTransform=st;
                DoubleAnimation an=new DoubleAnimation(1,1.45,new Duration(TimeSpan.FromSeconds(2.2)));
                an.RepeatBehavior=RepeatBehavior.Forever;
                // The same animation object drives both axes, so the ring scales evenly.
                st.BeginAnimation(ScaleTransform.ScaleXProperty,an);
                st.BeginAnimation(ScaleTransform.ScaleYProperty,an);
                DoubleAnimation oa=new DoubleAnimation(0.55,0,new Duration(TimeSpan.FromSeconds(2.2)));
                oa.RepeatBehavior=RepeatBehavior.Forever;
                pulse.BeginAnimation(Ellipse.OpacityProperty,oa);
                orb.Children.Add(pulse);
            }
            Border ring=new Border{Width=46,Height=46,CornerRadius=new CornerRadius(23),
                BorderThickness=new Thickness(1.5),BorderBrush=Hex(isLocal?CLineLit:CSignal),
                Background=Hex(isLocal?"#FF141B28":"#FF10231F"),
                HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            if(!isLocal)ring.Effect=new DropShadowEffect{
                Color=(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CSignal),
                BlurRadius=18,ShadowDepth=0,Opacity=0.35};
            TextBlock init=new TextBlock{Text=Initial(name),FontSize=16,FontWeight=FontWeights.Bold,
                Foreground=Hex(isLocal?CDim:CSignal),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            ring.Child=init;
            orb.Children.Add(ring);
            // The remote node's ring, pulse and initial are kept in fields so other code can
            // restyle or retitle them. Each call for a remote node overwrites the previous
            // references.
            if(!isLocal){lkNodeRing=ring;lkNodePulse=pulse;lkPeerInitial=init;}

            TextBlock nm=new TextBlock{Text=name,FontSize=12.5,FontWeight=FontWeights.Bold,
                Foreground=Hex(CText),HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,0),
                TextTrimming=TextTrimming.CharacterEllipsis};
            sp.Children.Add(nm);
            // The subtitle starts as fixed sample text and is returned through sub for the caller
            // to update.
            sub=new TextBlock{Text=isLocal?"192.168.1.7":"LAN · 2ms",FontSize=9.5,Foreground=Hex(CMute),
                HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,2,0,0),
                FontFamily=new FontFamily("Consolas"),
                TextTrimming=TextTrimming.CharacterEllipsis};
            sp.Children.Add(sub);
            return col;
        }

        /// <summary>
        /// Builds a small rounded monospace tag. The right margin of 6 spaces chips apart when they
        /// are placed side by side.
        /// </summary>
        private Border Chip(string text,string bg,string fg)
        {
            Border b=new Border{Background=Hex(bg),CornerRadius=new CornerRadius(5),
                Padding=new Thickness(6,2,6,2),Margin=new Thickness(0,0,6,0),VerticalAlignment=VerticalAlignment.Center};
            b.Child=new TextBlock{Text=text,FontSize=9.5,Foreground=Hex(fg),FontFamily=new FontFamily("Consolas")};
            return b;
        }
    }
}
