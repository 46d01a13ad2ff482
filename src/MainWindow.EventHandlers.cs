/*
 * Turns window input (clicks, keys, the global push-to-talk key, slider changes, context menus)
 * into calls on the voice session, the channel directory and the feature dialogs, and saves
 * changed preferences to Settings. Push-to-talk works through shared flags: desiredTx is the
 * intended transmit state, toggleMode picks latch or hold behaviour, and mousePttHeld,
 * keyboardPttHeld and globalKeyDown record which sources are still down, so a release only stops
 * transmitting when no other source holds it. Most async handlers pass their work to Run. The file
 * ends with a self-check that swaps in stub hooks, drives the push-to-talk logic and restores the
 * saved state.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
namespace Cyvitec.Wpf;
public partial class MainWindow:Window
{
    /// <summary>
    /// Finishes sign-in after registration: accepts the session, closes any owned dialog with the
    /// sign-in title, optionally uploads the avatar, then refreshes the directory and joins the
    /// first landing room the user may join, if there is one.
    /// </summary>
    internal async Task EnterRegisteredSession(JObject result,byte[] avatar=null)
    {
        await Api.AcceptSession(result,true);
        // ToList takes a snapshot first, because closing a window removes it from OwnedWindows
        // while the loop is still running.
        foreach(var s in OwnedWindows.OfType<DialogWindow>().Where(w=>w.Title=="Masuk Cyvitec").ToList()) s.Close();
        if(avatar!=null)
        {
            // A failed avatar upload only shows a status message; the account stays signed in and
            // the rest of the method still runs.
            try{var saved=(await Api.Call("/v1/me/avatar","PUT",new{dataUrl=Convert.ToBase64String(avatar)}))["user"] as JObject;if(saved!=null)Api.SetUser(saved);}
            catch{Status("Akun terdaftar. Foto belum tersimpan; atur kembali melalui Edit Profil.");}
        }
        ManualOffline=false;directoryPaused=false;SetAccount();await Refresh();
        if(channels.FirstOrDefault(c=>(bool?)c.Data["isLandingRoom"]==true&&(bool?)c.Data["canJoin"]==true)is ChannelRow landing)
            await Join(landing.Data);
    }
    private async void Channel_DoubleClick(object s,MouseButtonEventArgs e)
    {
        if(e.Handled)return;
        // Walks up from the clicked element, using the visual tree for Visual nodes and the
        // logical tree for others such as text runs, and stops at ChannelList so a row outside the
        // list cannot match.
        for(DependencyObject source=e.OriginalSource as DependencyObject;source!=null;source=source is Visual?VisualTreeHelper.GetParent(source):LogicalTreeHelper.GetParent(source))
        {
            // A double-click on a person nested in a channel row opens that person's profile and
            // does not join the channel.
            if(source is FrameworkElement element&&element.DataContext is UserRow person)
            {
                e.Handled=true;features.UserProfile(person);return;
            }
            if(source==ChannelList)break;
        }
        if(ChannelList.SelectedItem is ChannelRow row) await Run(()=>Join(row.Data));
    }
    private void Channel_Selected(object s,SelectionChangedEventArgs e)
    {
        if(ChannelList.SelectedItem is ChannelRow row)selectedChannel=row.Data;
    }
    private void Search_Changed(object s,TextChangedEventArgs e)
    {
        if(ChannelList!=null)RenderChannels();
    }
    private async void Refresh_Click(object s,RoutedEventArgs e) => await Run(Refresh);
    /// <summary>
    /// Picks a channel to reconnect to, first match wins: the selected channel, then the last
    /// channel saved for this server and user id, then a landing room, then any channel. Each step
    /// requires canJoin to be true; the result is null when nothing is joinable.
    /// </summary>
    private JObject ReconnectTarget()
    {
        var selected=(string)selectedChannel?["slug"];
        var saved=Settings.LastChannel(Api.BaseUrl,(string)Api.User?["id"]);
        var target=channels.FirstOrDefault(c=>c.Slug==selected&&(bool?)c.Data["canJoin"]==true)?.Data;
        if(target==null) target=channels.FirstOrDefault(c=>c.Slug==saved&&(bool?)c.Data["canJoin"]==true)?.Data;
        if(target==null) target=channels.FirstOrDefault(c=>(bool?)c.Data["isLandingRoom"]==true&&(bool?)c.Data["canJoin"]==true)?.Data;
        if(target==null) target=channels.FirstOrDefault(c=>(bool?)c.Data["canJoin"]==true)?.Data;
        return target;
    }
    private async Task ResumeLastChannel(bool takeOver=true)
    {
        // A pending external channel link takes priority over resuming the last channel.
        if(pendingExternalUri!=null){await ConsumeExternalChannel();return;}
        // Does nothing while already in a channel, when signed out, or while the window is
        // closing.
        if(Active!=null||Api.User==null||closing)return;
        var target=ReconnectTarget();if(target!=null)await Join(target,false,takeOver);
    }
    private bool HeaderActionEnabled(string title)
    {
        // Titles are matched as exact strings, so renaming a header action also requires changing
        // this check.
        if(title=="MODE PANTAU"||title=="MULAI ULANG") return !joining&&!restarting;
        // Connect and disconnect also need a signed-in user and either a live voice connection or
        // a channel ReconnectTarget can find.
        if(title=="PUTUSKAN"||title=="HUBUNGKAN") return !joining&&!restarting&&Api.User!=null&&(Voice.Connected||ReconnectTarget()!=null);
        return true;
    }
    private async void Monitor_Click(object s,RoutedEventArgs e)
    {
        if(joining||restarting)return;
        await Run(async()=>{
            // Only switching monitor mode on is gated: a user without the admin role needs at
            // least one channel that grants monitor_channel. Switching it off is always allowed.
            if(!monitorMode&&!((Api.User?["roles"] as JArray??new JArray()).Any(r=>(string)r=="admin")))
            {
                bool publicMonitorAvailable=channels.Any(c=>Features.Permission(c.Data,"monitor_channel"));
                if(!publicMonitorAvailable) throw new InvalidOperationException("Tidak memiliki izin mode pantau.");
            }
            var original=Active;
            monitorMode=!monitorMode;
            // Transmission stops before the mode changes, so no outgoing audio carries over into
            // the other mode.
            StopTx();
            UpdateControls();
            if(original==null)Status(monitorMode?"MODE PANTAU AKTIF · pilih CH untuk mendengarkan.":"Mode pantau dinonaktifkan.");
            else{
                // Turning monitoring on in a channel without monitorAvailable leaves it; otherwise
                // the same channel is rejoined so the new mode takes effect.
                if(monitorMode&&(bool?)original["monitorAvailable"]!=true){
                    await Leave(true);
                    Status("MODE PANTAU AKTIF · pilih CH publik yang dapat dipantau.");
                    return;
                }
                await Join(original);
            }
        });
    }
    private void Sidebar_Click(object s,RoutedEventArgs e)
    {
        Settings.SidebarVisible=!Settings.SidebarVisible;
        // Width 0 hides the sidebar; showing it again restores the saved width.
        SidebarWidth.Width=new GridLength(Settings.SidebarVisible?Settings.SidebarWidth:0);
        AdaptHeader(ActualWidth);Settings.Save();
    }
    private void Title_Drag(object s,MouseButtonEventArgs e)
    {
        if(e.ClickCount==2)Maximize_Click(s,e);else DragMove();
    }
    private void Minimize_Click(object s,RoutedEventArgs e) => WindowState=WindowState.Minimized;
    private void Maximize_Click(object s,RoutedEventArgs e) => WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
    private void Close_Click(object s,RoutedEventArgs e) => Close();
    internal bool HotkeyCaptureActive
    {
        get => hotkeyCaptureActive;
        // Starting hotkey capture also sets suppressGlobalHotkeyUntilRelease, which PollGlobalPtt
        // clears only after seeing the key released outside capture. A key still held when capture
        // ends therefore cannot start transmitting.
        set
        {
            hotkeyCaptureActive=value;
            if(value) suppressGlobalHotkeyUntilRelease=true;
        }
    }
    /// <summary>
    /// Handles one poll of the global key. A release edge is processed even when new presses are
    /// blocked, so a hold-mode transmission still ends. For example, down then up with
    /// blockNewPress true causes no start, then one StopTx.
    /// </summary>
    private async Task PollGlobalPtt(bool down,bool blockNewPress)
    {
        blockNewPress|=HotkeyCaptureActive||suppressGlobalHotkeyUntilRelease;
        if(!down&&!HotkeyCaptureActive) suppressGlobalHotkeyUntilRelease=false;
        var wasDown=globalKeyDown;globalKeyDown=down;
        // In hold mode, releasing the global key stops transmitting unless the mouse button still
        // holds PTT. In toggle mode a release does nothing.
        if(!down&&wasDown&&!toggleMode){if(!mousePttHeld)StopTx();return;}
        if(blockNewPress)return;
        if(down&&!wasDown)await Run(PressPtt);
    }
    private Task PressPtt()
    {
        // In toggle mode a press while transmitting stops; otherwise a press starts transmitting
        // unless it is already intended.
        if(toggleMode&&desiredTx){StopTx();return Task.CompletedTask;}
        return desiredTx?Task.CompletedTask:StartTx();
    }
    private async void Ptt_Down(object s,MouseButtonEventArgs e)
    {
        e.Handled=true;
        if(pttLocked)
        {
            Status("PTT terkunci. Klik tombol gembok untuk membuka kunci PTT.");
            return;
        }
        // Mouse capture keeps the release event on the button even if the pointer leaves it.
        // Ptt_Lost covers capture lost by other means.
        mousePttHeld=true;PttButton.CaptureMouse();
        await Run(PressPtt);
    }
    /// <summary>
    /// Each source clears only its own flag, and transmitting stops only when the other source is
    /// not holding.
    /// </summary>
    private void ReleaseMousePtt(){if(!mousePttHeld)return;mousePttHeld=false;if(!keyboardPttHeld)ReleasePtt();}
    private void Ptt_Up(object s,MouseButtonEventArgs e){ReleaseMousePtt();PttButton.ReleaseMouseCapture();e.Handled=true;}
    private void Ptt_Lost(object s,MouseEventArgs e)=>ReleaseMousePtt();
    private void ReleasePtt(){if(!toggleMode)StopTx();}
    private async Task PressKeyboardPtt(Key key)
    {
        // The hotkey timer runs while the key is held. ReleaseKeyboardPtt stops it only when the
        // global hotkey is off.
        keyboardPttHeld=true;heldPttKey=key;hotkeyTimer.Start();await PressPtt();
    }
    private void ReleaseKeyboardPtt()
    {
        keyboardPttHeld=false;if(!mousePttHeld)ReleasePtt();
        if(!Settings.GlobalHotkey)hotkeyTimer.Stop();
    }
    /// <summary>
    /// Falls back to Space when the saved hotkey is not a valid Key name.
    /// </summary>
    private Key PttKey=>Enum.TryParse(Settings.Hotkey,out Key key)?key:Key.Space;
    private bool MatchesPttModifiers(bool global=false)
    {
        static bool Down(int vk)=>(GetAsyncKeyState(vk)&0x8000)!=0;
        // When the PTT key is itself a modifier, modifier state is not compared.
        if(IsModifier(PttKey))return true;
        // The global path reads physical key state through GetAsyncKeyState: high bit 0x8000 means
        // down, using the virtual keys for Ctrl, Alt, Shift and both Win keys, mapped to the WPF
        // flags Alt=1, Control=2, Shift=4, Windows=8. For example, Ctrl+Shift held gives 2|4 = 6.
        var modifiers=global?(ModifierKeys)((Down(0x11)?2:0)|(Down(0x12)?1:0)|(Down(0x10)?4:0)|((Down(0x5B)||Down(0x5C))?8:0)):Keyboard.Modifiers;
        return Settings.MatchesHotkey(PttKey,modifiers);
    }
    private static bool IsModifier(Key key)=>key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
    private bool EditableFocus()=>Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox;
    private async void Window_KeyDown(object s,KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key=e.Key==Key.System?e.SystemKey:e.Key;
        // Taken case by case, this returns whenever the global hotkey is on, so the window key
        // path only runs with the global hotkey off. It also requires an active window, no
        // auto-repeat, no text-entry focus, settings closed and a mode other than "voice".
        if((Settings.GlobalHotkey&&!SettingsOpen&&Settings.Mode!="voice")||e.IsRepeat||!IsActive||EditableFocus()||SettingsOpen||Settings.Mode=="voice")return;
        // Enter on a focused PTT button also counts as a press, even when it is not the configured
        // key.
        if(key!=PttKey||!MatchesPttModifiers()){if(!(Keyboard.FocusedElement==PttButton&&key==Key.Return))return;}
        e.Handled=true;await Run(()=>PressKeyboardPtt(key));
    }
    private void Window_KeyUp(object s,KeyEventArgs e)
    {
        var key=e.Key==Key.System?e.SystemKey:e.Key;
        // Releases either on a key Settings treats as releasing the hotkey, or on the exact key
        // that started the hold.
        if(Settings.ReleasesHotkey(key)||(keyboardPttHeld&&key==heldPttKey)){ReleaseKeyboardPtt();e.Handled=true;}
    }
    private void SoundMute_Click(object sender,RoutedEventArgs e)
    {
        if(sender==SpeakerMute)
        {
            // Only the speaker button toggles a mute flag. The microphone and TX buttons instead
            // park their slider at a mute value and remember the previous value for restoring.
            Voice.OutputMuted=!Voice.OutputMuted;Voice.ApplyVolume();
            SpeakerMute.Content=new ElectronIcon{Width=29,Height=29,Key=Voice.OutputMuted?"audio-speaker-off":"audio-speaker"};
        }
        else if(sender==MicrophoneMute)
        {
            if(AudioScale.MicrophonePercent(InputVolume.Value)>0){previousMicrophone=InputVolume.Value;InputVolume.Value=AudioScale.MicrophoneMute;}
            else InputVolume.Value=previousMicrophone;
        }
        else if(TxVolume.Value>0){previousTx=TxVolume.Value;TxVolume.Value=0;}else TxVolume.Value=previousTx;
        Settings.Muted=Voice.OutputMuted;
        // The recorder's playback volume follows the speaker mute: 0 while muted, otherwise the
        // output volume.
        recorder.SetVolume(Voice.OutputMuted?0:Voice.OutputVolume);
        AudioControlsChanged?.Invoke();if(!applyingAudioSettings)PersistSettingsAudio();
    }
    private void Volume_Changed(object s,RoutedPropertyChangedEventArgs<double> e)
    {
        // Does nothing while saved audio settings are being applied or until all six slider and
        // button controls exist.
        if(applyingAudioSettings||OutputVolume==null||InputVolume==null||TxVolume==null||SpeakerMute==null||MicrophoneMute==null||TxMute==null)return;
        // Slider positions are converted to percentages by AudioScale, then divided by 100 to get
        // gain factors. A percentage of 50 becomes 0.5.
        Voice.OutputVolume=(float)(AudioScale.VolumePercent(OutputVolume.Value)/100);
        Voice.InputGain=(float)(AudioScale.MicrophonePercent(InputVolume.Value)/100);
        Voice.TxOutputVolume=(float)(AudioScale.VolumePercent(TxVolume.Value)/100);Voice.ApplyVolume();
        Settings.OutputVolume=AudioScale.VolumePercent(OutputVolume.Value);
        Settings.InputGain=AudioScale.MicrophonePercent(InputVolume.Value);
        Settings.TxVolume=AudioScale.VolumePercent(TxVolume.Value);
        // The output and TX labels show the raw slider value; the microphone label comes from
        // AudioScale because its scale differs.
        OutputValue.Text=OutputVolume.Value.ToString("0")+"%";InputValue.Text=AudioScale.MicrophoneLabel(InputVolume.Value);TxValue.Text=TxVolume.Value.ToString("0")+"%";
        SpeakerMute.Content=new ElectronIcon{Width=29,Height=29,Key=Voice.OutputMuted||OutputVolume.Value==0?"audio-speaker-off":"audio-speaker"};
        MicrophoneMute.Content=new ElectronIcon{Width=29,Height=29,Key=AudioScale.MicrophonePercent(InputVolume.Value)==0?"audio-mic-off":"audio-mic"};
        TxMute.Content=new ElectronIcon{Width=29,Height=29,Key=TxVolume.Value==0?"audio-rx-tx-off":"audio-rx-tx"};
        recorder.SetGain(Voice.InputGain);recorder.SetVolume(Voice.OutputMuted?0:Voice.OutputVolume);
        AudioControlsChanged?.Invoke();if(!applyingAudioSettings)PersistSettingsAudio();
    }
    private void Menu_Click(object sender,RoutedEventArgs e)
    {
        var menu=new ContextMenu();
        // The menu is rebuilt on every click, so the enabled state from HeaderActionEnabled
        // reflects the current joining, restarting and connection state.
        foreach(var item in headerOverflow)
        {
            var selected=item;
            var menuItem=new MenuItem{Header=item.Item2,Icon=HeaderIcons.Create(item.Item2),IsEnabled=HeaderActionEnabled(item.Item2)};
            menuItem.Click+=(s,args)=>selected.Item3();menu.Items.Add(menuItem);
        }
        var button=(FrameworkElement)sender;
        button.ContextMenu=menu;menu.PlacementTarget=button;menu.IsOpen=true;
    }
    private void Settings_Click(object s,RoutedEventArgs e)=>features.Settings(v=>toggleMode=v);
    private void Vip_Click(object s,RoutedEventArgs e)=>features.Vip();
    private static bool WithinAudioControl(DependencyObject source,DependencyObject root)
    {
        // The close-on-outside-click handler must not intercept clicks on the individual sliders.
        for(var item=source;item!=null;item=item is Visual||item is Visual3D?VisualTreeHelper.GetParent(item):LogicalTreeHelper.GetParent(item))
            if(item==root)return true;
        return false;
    }
    private void AudioPopupOutsideClick(object sender,MouseButtonEventArgs e)
    {
        // A click outside both the panel and its toggle button closes the popup and is swallowed.
        // Clicks on the toggle button are left to AudioControl_Click, so the popup is not closed
        // and then reopened.
        if(AudioPopup.IsOpen&&!WithinAudioControl(e.OriginalSource as DependencyObject,AudioPanel)&&!WithinAudioControl(e.OriginalSource as DependencyObject,AudioControl))
        {e.Handled=true;AudioPopup.IsOpen=false;}
    }
    private void AudioControl_Click(object s,RoutedEventArgs e)=>AudioPopup.IsOpen=!AudioPopup.IsOpen;
    /// <summary>
    /// Locking stops any transmission and is saved. While locked, Ptt_Down refuses mouse presses.
    /// </summary>
    private void PttLock_Click(object s,RoutedEventArgs e){pttLocked=!pttLocked;StopTx();Settings.PttLocked=pttLocked;Settings.Save();PttLock.Content=pttLocked?"🔒 PTT TERKUNCI":"🔓 KUNCI PTT";UpdateControls();}
    /// <summary>
    /// Transmission stops before switching between toggle and hold, so a latched transmission
    /// cannot carry over into hold mode.
    /// </summary>
    private void Sticky_Click(object s,RoutedEventArgs e){StopTx();toggleMode=!toggleMode;Settings.Mode=toggleMode?"toggle":"hold";Settings.Save();ApplySettings();UpdateControls();}
    private void Expand_Click(object s,RoutedEventArgs e)
    {
        if(!CanManageDirectory)return;
        {Settings.ExpandChannels=!Settings.ExpandChannels;ExpandButton.Content=Settings.ExpandChannels?"CIUTKAN":"LUASKAN";Settings.Save();RenderChannels();}
    }
    private void CreateChannel_Click(object s,RoutedEventArgs e)
    {if(CanCreateChannel)features.CreateChannel();}
    private void Profile_Click(object s,RoutedEventArgs e)=>features.Profile();
    private void Messages_Click(object s,RoutedEventArgs e)=>features.Messages("private");
    private void User_DoubleClick(object s,MouseButtonEventArgs e){if(UserList.SelectedItem is UserRow row)features.UserProfile(row);}
    private async void ChannelMenu_Click(object sender,RoutedEventArgs e)
    {
        // stageClickRevision numbers this click; a double-click or right-click on the stage
        // increments it and cancels the delayed single-click action.
        if(Active==null)return;int revision=++stageClickRevision;string slug=(string)Active["slug"];
        // With a monitor grant the profile opens at once, with no delay.
        if((bool?)Voice.Grant?["monitor"]==true)
        {
            features.ChannelProfile(Active);
            return;
        }
        await Task.Delay(220);
        // After the 220 ms wait, the stage actions open only if no other stage click arrived and
        // the same channel is still active.
        if(revision!=stageClickRevision||slug!=(string)Active?["slug"])return;
        features.StageActions(Active);
    }
    private void Stage_DoubleClick(object sender,MouseButtonEventArgs e)
    {
        ++stageClickRevision;
        e.Handled=true;
        features.ChannelProfile(Active);
    }
    private void Stage_RightClick(object sender,MouseButtonEventArgs e)
    {
        ++stageClickRevision;
        e.Handled=true;
        features.ChannelMenu((FrameworkElement)sender,Active);
    }
    private void DirectoryPerson_Click(object sender,MouseButtonEventArgs e)
    {
        if(e.ClickCount==2&&sender is FrameworkElement element&&element.DataContext is UserRow row)
        {
            e.Handled=true;features.UserProfile(row);
        }
    }
    private void DirectoryPerson_RightClick(object sender,MouseButtonEventArgs e)
    {
        if(sender is FrameworkElement element&&element.DataContext is UserRow user)
        {
            e.Handled=true;
            // Finds the first channel whose People include this user; null when the user is in no
            // listed channel.
            var channel=channels.FirstOrDefault(c=>c.People.Any(p=>p.Id==user.Id))?.Data;
            features.DirectoryMenu(element,user,channel);
        }
    }
    private void Channel_RightClick(object s,MouseButtonEventArgs e)
    {
        // Right-clicks on a person inside a channel row go to the person handlers instead of the
        // channel menu.
        if((e.OriginalSource as FrameworkElement)?.DataContext is UserRow) return;
        // Selection must change before the menu opens, otherwise the menu can use the previous channel.
        if(ItemsControl.ContainerFromElement(ChannelList,e.OriginalSource as DependencyObject)is ListBoxItem item)item.IsSelected=true;
        features.ChannelMenu(ChannelList,(ChannelList.SelectedItem as ChannelRow)?.Data);
    }
    private void User_RightClick(object s,MouseButtonEventArgs e)
    {
        // Selects the row under the pointer first, so the menu acts on the row that was
        // right-clicked.
        if(ItemsControl.ContainerFromElement(UserList,e.OriginalSource as DependencyObject)is ListBoxItem item)item.IsSelected=true;
        if(UserList.SelectedItem is UserRow row)features.UserMenu(UserList,row);
    }
    private async void RosterMessage_Click(object sender,RoutedEventArgs e)
    {
        e.Handled=true;
        if(sender is FrameworkElement element&&element.DataContext is UserRow person)
            await Run(()=>features.ContactFromRoster(person));
    }

    private void Address_Click(object sender,MouseButtonEventArgs e)
    {
        if(sender is FrameworkElement element&&element.DataContext is UserRow row)
        {
            e.Handled=true;features.AddressSource(row);
        }
    }

    private void Address_RightClick(object sender,MouseButtonEventArgs e)
    {
        if(sender is FrameworkElement element&&element.DataContext is UserRow row)
        {
            e.Handled=true;features.UserMenu(element,row);
        }
    }
    internal void RenderCurrentRoster()=>RenderActive();
    private void InitializeVoiceEvents()
    {
        features.InitializeAudioTools();
        // The handler is queued onto the window's dispatcher, so StopTx and UpdateControls run on
        // the UI thread whichever thread raises TransmitEnded.
        Voice.TransmitEnded+=()=>Dispatcher.BeginInvoke(new Action(()=>{StopTx();UpdateControls();}));
    }

    /// <summary>
    /// Stops transmitting only while a keyboard or global key is held and the new key, modifiers or
    /// global flag differ from the saved hotkey. The saved modifier flags are built with the same
    /// mapping as MatchesPttModifiers.
    /// </summary>
    internal void StopTxForHotkeyChange(string key,ModifierKeys modifiers,bool global)
    {
        var assigned=(ModifierKeys)((Settings.HotkeyCtrl?2:0)|(Settings.HotkeyAlt?1:0)|(Settings.HotkeyShift?4:0)|(Settings.HotkeyWin?8:0));
        if((keyboardPttHeld||globalKeyDown)&&(key!=Settings.Hotkey||modifiers!=assigned||global!=Settings.GlobalHotkey))
            StopTx();
    }

    /// <summary>
    /// Self-check of push-to-talk behaviour around the settings dialog. It saves the current
    /// settings, user, active channel and paused flag, installs stub hooks that allow transmitting
    /// and count stops, runs the checks, writes a result file, and restores everything in finally
    /// even when a check throws.
    /// </summary>
    internal async Task CheckSettingsTxPreservation()
    {
        // The settings are serialized to JSON here and copied back with PopulateObject in the
        // finally block.
        var original=JObject.FromObject(Settings);
        var user=Api.User;
        var active=Active;
        var paused=directoryPaused;
        var stops=0;
        fixtureTxAllowed=()=>true;
        fixtureTxStop=()=>stops++;
        directoryPaused=false;
        Api.SetUser(new JObject{["id"]="settings-tx-fixture",["presenceStatus"]="available"});
        Active=new JObject{["slug"]="fixture",["roomType"]="ptt"};
        Settings.Mode="toggle";Settings.GlobalHotkey=false;Settings.Noise=Settings.Agc=false;
        Settings.InputDevice=Settings.OutputDevice=-1;Settings.InputDeviceName=Settings.OutputDeviceName=null;
        Settings.PttLocked=false;Voice.InputDevice=Voice.OutputDevice=-1;
        Settings.Save();ApplySettings();
        desiredTx=true;
        try
        {
            // The callbacks tell Features whether transmission is still intended and allowed, how
            // many stops have been counted, and how to re-arm desiredTx between steps.
            await new Features(this).CheckLiveSettingsTx(()=>desiredTx&&CanTx(),()=>stops,()=>desiredTx=true);
            // Simulates a global key held in hold mode while settings are open, so the next two
            // polls test press blocking and release.
            SettingsOpen=true;globalKeyDown=true;toggleMode=false;desiredTx=true;
            // Focus in the settings dialog belongs to the setting itself and must not behave like a channel key release.
            var before=stops;await PollGlobalPtt(true,true);
            if(stops!=before)throw new Exception("Held global PTT stopped on settings focus");
            await PollGlobalPtt(false,true);
            // The release must clear desiredTx and add exactly one stop.
            if(desiredTx||stops!=before+1)throw new Exception("Global hold release stuck while settings open");
            // The report is written to the current working directory. physicalAudioVerified stays
            // false because no real device audio is checked.
            File.WriteAllText("settings-live-tx-validation.json",new JObject{
                ["passed"]=true,
                ["openCancelClosePreserveTx"]=true,
                ["safeSavePreservesTx"]=true,
                ["liveVolumesPreserveTx"]=true,
                ["modeAndProcessingChangesStopTx"]=true,
                ["globalHoldReleaseWhileSettingsOpen"]=true,
                ["physicalAudioVerified"]=false
            }.ToString());
        }
        finally
        {
            desiredTx=false;SettingsOpen=false;SettingsAudioApplying=false;
            globalKeyDown=keyboardPttHeld=mousePttHeld=false;
            fixtureTxAllowed=null;fixtureTxStop=null;directoryPaused=paused;
            Api.SetUser(user);Active=active;
            // Restores the settings snapshot, then saves and reapplies it, so the stub hotkey and
            // device values do not persist.
            Newtonsoft.Json.JsonConvert.PopulateObject(original.ToString(),Settings);
            Settings.Save();ApplySettings();
        }
    }

    private int ResolveInputDevice()
    {
        // Device names are listed in WaveIn index order, so ResolveDevice can match the saved
        // index and product name against the devices now present.
        var names=Enumerable.Range(0,WaveIn.DeviceCount).Select(i=>WaveIn.GetCapabilities(i).ProductName).ToArray();
        return AppSettings.ResolveDevice(Settings.InputDevice,Settings.InputDeviceName,names);
    }
}
