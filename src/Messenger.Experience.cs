/*
 * Adds the messenger's user-facing extras to the Messenger window class: policy and privacy
 * dialogs, an account deletion request, screen-reader names, composer and chat-search handlers,
 * scroll-back history loading, the notification sound and toast, connection status text, an atomic
 * file write and per-chat draft capture. Handlers are wired once by InitializeConsent and
 * InitializeExperience, and InitializeExperience sets up notifications before anything else. They
 * all work on shared session state held elsewhere in the class, such as me, peer, generation,
 * reply, drafts and pendingMedia. Async handlers compare generation before and after awaiting, and
 * drop results that arrive after the session has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Win32;

namespace Illusion {
public partial class Messenger {
    /// <summary>
    /// Looks up the policy text by id in the "documents" map from EmbeddedLegal and shows it in a
    /// modal dialog. An id that is not in the map throws KeyNotFoundException.
    /// </summary>
    void ShowPolicy(string id){
        Dictionary<string,object> documents = (Dictionary<string,object>)EmbeddedLegal()["documents"];
        StackPanel p = new StackPanel();
        p.Children.Add(Label(Convert.ToString(documents[id]), 14));
        Dialog("Illusion · " + id, p).ShowDialog();
    }

    void InitializeConsent(){
        // Each handler captures its own foreach variable, so the privacy link opens "privacy" and
        // the terms link opens "terms".
        foreach(string id in new[]{"privacy","terms"}){
            Get<Button>(id=="privacy" ? "PrivacyLink" : "TermsLink").Click += delegate{ ShowPolicy(id); };
        }
        foreach(KeyValuePair<string,string> item in new Dictionary<string,string>{
            {"UsernameInput","Username"},{"PasswordInput","Password"},{"DisplayNameInput","Display name"},
            {"InviteInput","Invitation code"},{"Composer","Message"},{"SearchInput","Find username"},{"ServerInput","Relay address"},
            {"AgeBand","Age range"},{"AcceptTerms","Agree to Terms of service"},{"AcknowledgePrivacy","Acknowledge reading Privacy policy"},
            {"SettingsButton","Appearance and privacy settings"},{"SendButton","Send encrypted message"},{"SavedButton","Saved messages"},
            {"SearchChatButton","Search conversation"},{"EmojiButton","Insert emoji"},{"AttachButton","Attach photo or video"}
        }){
            // FindName combined with the as-cast and null check means any listed element that does
            // not exist is skipped without error.
            DependencyObject element = Window.FindName(item.Key) as DependencyObject;
            if(element != null) AutomationProperties.SetName(element, item.Value);
        }
        foreach(KeyValuePair<string,string> item in new Dictionary<string,string>{
            {"CancelReplyButton","Cancel reply"},{"CloseSearchButton","Close conversation search"},{"NextMatchButton","Next search match"},
            {"PreviousMatchButton","Previous search match"},{"ClearAttachmentButton","Remove attachment"},{"NewMessagesButton","Jump to new messages"},
            {"ChatOptionsButton","Profile, timer, blocking and reporting"},{"VerifyButton","Verify encryption keys"},{"OlderButton","Load earlier messages"},
            {"ChatsButton","Focus conversation finder"},{"ImportKeyButton","Restore encryption key"},{"ImportConnectionButton","Import connection invitation"}
        }){
            DependencyObject element = Window.FindName(item.Key) as DependencyObject;
            if(element != null) AutomationProperties.SetName(element, item.Value);
        }
    }

    /// <summary>
    /// Builds a modal dialog with one button per policy id and a deletion button that is enabled
    /// only while a user is signed in (me is not null).
    /// </summary>
    void ShowPrivacyAndData(){
        StackPanel p=new StackPanel();
        p.Children.Add(Label("Privacy, policies and your data",23));
        p.Children.Add(Label("No payments, analytics or marketing emails. Chat encryption is unaudited; reports share only selected evidence. Operator details are shown in each policy.",13));
        foreach(string name in new[]{"privacy","terms","refunds","cookies","licenses","accessibility"}){
            // Only "cookies" gets a descriptive caption; every other button shows its raw policy
            // id.
            Button b=new Button{Content=name=="cookies"?"Cookies and device storage":name,Margin=new Thickness(0,0,0,7)};
            b.Click+=delegate{ShowPolicy(name);};
            p.Children.Add(b);
        }
        Button deletion=new Button{Content=T("Request account deletion"),IsEnabled=me!=null,Margin=new Thickness(0,15,0,0)};
        p.Children.Add(deletion);
        p.Children.Add(Label("Deletion requests go to this network's host for manual fulfillment. Other people's copies, your key backups and independent host backups cannot be remotely recalled. You can continue reading policies without accepting marketing or optional data collection.",13));
        Window dialog=Dialog("Privacy and data",p);
        // The handler closes this dialog before opening the deletion dialog, so the two modal
        // windows are never stacked. dialog is assigned before this line because the handler needs
        // it.
        deletion.Click+=delegate{dialog.Close();RequestDeletionDialog();};
        dialog.ShowDialog();
    }

    /// <summary>
    /// Records generation when the dialog opens, so the submit handler can detect a sign-out or
    /// account switch that happens while the dialog is showing.
    /// </summary>
    void RequestDeletionDialog(){
        if(me==null)return;
        int gen=generation;
        string username=(string)me["username"];
        StackPanel p=new StackPanel();
        p.Children.Add(Label(T("Request deletion of")+" @"+username,22));
        p.Children.Add(Label("This submits a request to remove your account, profiles and relay-held messages after host review. It does not immediately delete the account or erase another user's saved copies. Type your username and password to confirm.",13));
        TextBox name=new TextBox();PasswordBox password=new PasswordBox();
        p.Children.Add(Label("Username",13));p.Children.Add(name);p.Children.Add(Label("Password",13));p.Children.Add(password);
        AutomationProperties.SetName(name,"Confirm username for deletion request");
        AutomationProperties.SetName(password,"Current password for deletion request");
        TextBlock status=Label("",13);p.Children.Add(status);Button confirm=new Button{Content=T("Submit deletion request")};p.Children.Add(confirm);
        Window dialog=Dialog("Request account deletion",p);
        confirm.Click+=async delegate{
            confirm.IsEnabled=false;status.Text="";
            // The typed username must equal the signed-in username exactly, case included. A
            // changed generation also stops the request before anything is sent.
            if(generation!=gen || name.Text!=(string)me["username"]){status.Text=T("Account changed. Please try again.");confirm.IsEnabled=true;return;}
            string error=await RelayResult("/account/delete/request","POST",new Dictionary<string,object>{
                {"token",token},{"username",name.Text},{"password",password.Password}
            });
            // A result that arrives after the session changed is discarded without showing any
            // message; only the button is re-enabled.
            if(generation!=gen){confirm.IsEnabled=true;return;}
            if(error==null){dialog.Close();ShowNotice(T("Deletion request submitted to this host."),false);}
            else{status.Text=error;confirm.IsEnabled=true;}
        };
        // ShowDialog blocks until the dialog closes, so the password box is cleared afterwards on
        // every close path.
        dialog.ShowDialog();password.Clear();
    }

    /// <summary>
    /// Joins sender and client ids with a pipe, e.g. senderId "u1" and clientId "c9" give "u1|c9".
    /// </summary>
    static string ContentKey(Dictionary<string,object> message){return (string)message["senderId"]+"|"+(string)message["clientId"];}

    void InitializeExperience(){
        InitializeNotifications();
        Get<TextBox>("Composer").TextChanged+=delegate{
            int length=Get<TextBox>("Composer").Text.Length;
            Get<TextBlock>("CharacterCount").Text=length+" / 2000";
            Get<TextBlock>("CharacterCount").Foreground=Brush(length>2000?"#FF9DA7":"#637B9F");
            // restoringDraft stops text loaded from a saved draft from counting as an edit. Real
            // edits store the draft, mark local changes dirty and stamp the change time.
            if(!restoringDraft && me!=null && peer!=null){ CaptureDraft();dirtyLocal=true;changedDraftAt=DateTime.UtcNow; }
        };
        Get<TextBox>("SearchInput").TextChanged+=delegate{FilterChats();};
        // Intercepts only bitmap pastes: when there is no bitmap, the early return leaves the text
        // paste untouched. Once a bitmap is found the paste is cancelled, even if no chat is open
        // and nothing gets attached.
        DataObject.AddPastingHandler(Get<TextBox>("Composer"),delegate(object sender,DataObjectPastingEventArgs e){
            try{
                BitmapSource image=e.DataObject.GetData(DataFormats.Bitmap) as BitmapSource;
                if(image==null)return;
                e.Handled=true;e.CancelCommand();
                if(me==null || peer==null)return;
                BitmapSource selected=image;
                // Shrinks the image so neither side exceeds 1600 pixels and never enlarges it. For
                // 3200×1200, scale = min(1, min(0.5, 1.33)) = 0.5, giving 1600×600; for 800×600
                // the scale stays 1 and the original is kept.
                double scale=Math.Min(1.0,Math.Min(1600.0/image.PixelWidth,1600.0/image.PixelHeight));
                if(scale<1){TransformedBitmap resized=new TransformedBitmap(image,new ScaleTransform(scale,scale));resized.Freeze();selected=resized;}
                string encoded=EncodeImage(selected,4194304);
                // Keeps only the text after the first comma of the encoded string. If it has no
                // comma, IndexOf returns -1, the substring starts at 0 and the whole string is
                // kept.
                pendingMedia=new Dictionary<string,object>{{"kind","photo"},{"mime","image/jpeg"},{"data",encoded.Substring(encoded.IndexOf(',')+1)}};
                UpdateAttachment();
            }catch(Exception ex){ShowNotice(ex.Message,true);}
        });
        Get<Button>("SearchChatButton").Click+=delegate{OpenSearch();};
        // Resetting searchIndex to -1 makes each new query start from its first match rather than
        // the old position.
        Get<TextBox>("ChatSearchInput").TextChanged+=delegate{searchIndex=-1;SearchMessages(false);};
        Get<TextBox>("ChatSearchInput").KeyDown+=delegate(object sender,KeyEventArgs e){
            // Enter steps to the next match and Shift+Enter to the previous one.
            if(e.Key==Key.Return){MoveSearch(Keyboard.Modifiers==ModifierKeys.Shift?-1:1);e.Handled=true;}
        };
        Get<Button>("NextMatchButton").Click+=delegate{MoveSearch(1);};
        Get<Button>("PreviousMatchButton").Click+=delegate{MoveSearch(-1);};
        Get<Button>("CloseSearchButton").Click+=delegate{CloseSearch();};
        Get<Button>("CancelReplyButton").Click+=delegate{reply=null;UpdateReply();CaptureDraft();dirtyLocal=true;};
        Get<Button>("EmojiButton").Click+=delegate{ShowEmoji();};
        Get<Button>("RetryButton").Click+=async delegate{await FlushOutbox();if(me!=null)await Refresh();};
        // A history load failure is ignored; the view still scrolls to the end and the jump button
        // state is refreshed.
        Get<Button>("NewMessagesButton").Click+=async delegate{ShowArea("chat");try{await LoadHistory(true,false);}catch{} Get<ScrollViewer>("MessageScroll").ScrollToEnd();UpdateNewMessageJump();};
        Get<ScrollViewer>("MessageScroll").ScrollChanged+=async delegate(object sender,ScrollChangedEventArgs e){
            UpdateNewMessageJump();Dictionary<string,object> chat=peer;
            if(me!=null && chat!=null && e.VerticalOffset<80 && peer==chat){
                // Near the top (offset below 80), earlier messages are loaded and the old extent
                // is recorded so the view can be restored afterwards. A failed load leaves the
                // scroll position alone.
                double previousHeight=e.ExtentHeight;try{await LoadHistory(false,true);}catch{return;}
                // Keeps the same message in view after older ones are prepended. With an extent of
                // 1000 growing to 1600 at offset 40, the target is 1600 - 1000 + 40 = 640.
                double target=Get<ScrollViewer>("MessageScroll").ExtentHeight-previousHeight+e.VerticalOffset;
                Get<ScrollViewer>("MessageScroll").ScrollToVerticalOffset(target);UpdateNewMessageJump();
            }
        };
        // Counts mouse-wheel gestures over the message list in scrollIntent.
        Get<ScrollViewer>("MessageScroll").PreviewMouseWheel+=delegate{scrollIntent++;};
        Window.Activated+=async delegate{MarkActive();if(peer!=null)await MarkWindow();};
        Window.PreviewKeyDown+=delegate(object sender,KeyEventArgs e){
            if(e.Key==Key.F && Keyboard.Modifiers==ModifierKeys.Control){OpenSearch();e.Handled=true;}
            // Escape closes the chat search and drops any pending reply. The draft is then
            // recaptured so the cleared reply is also removed from replyDrafts.
            if(e.Key==Key.Escape){CloseSearch();reply=null;UpdateReply();CaptureDraft();dirtyLocal=true;}
        };
    }

    void InitializeNotifications(){
        // Copies the embedded sound into the profile folder only if the file is not already there,
        // so an existing file is reused. If the resource is missing, the player gets no source and
        // NotifyIncoming skips playback.
        notificationPlayer=new MediaPlayer();
        Stream sound=Assembly.GetExecutingAssembly().GetManifestResourceStream("illusionsfx.mp3");
        if(sound!=null){
            notificationSoundPath=Path.Combine(ProfileDir,"illusionsfx.mp3");
            if(!File.Exists(notificationSoundPath)){
                Directory.CreateDirectory(ProfileDir);
                using(FileStream output=File.Create(notificationSoundPath))sound.CopyTo(output);
            }
            sound.Dispose();
            notificationPlayer.Open(new Uri(notificationSoundPath));
        }
        // When the main window closes, any open toast is closed and the player is stopped, closed
        // and released.
        Window.Closed+=delegate{
            CloseNotificationToast();
            if(notificationPlayer!=null){notificationPlayer.Stop();notificationPlayer.Close();notificationPlayer=null;}
        };
    }

    void NotifyIncoming(Dictionary<string,object> chat,long count){
        // Rewinds before playing so repeated notifications start from the beginning. Playback
        // errors are swallowed so they cannot stop the toast from showing.
        try{if(notificationPlayer!=null && notificationPlayer.Source!=null){notificationPlayer.Position=TimeSpan.Zero;notificationPlayer.Play();}}catch{}
        // A toast is shown only while the main window is inactive. A count of 3 gives "3 new
        // messages"; 1 or less gives "New message".
        if(!Window.IsActive){
            string title=Str(chat,"displayName","Illusion");
            string body=count>1?count+" new messages":"New message";
            ShowNotificationToast(title,body);
        }
    }

    void ShowNotificationToast(string name,string body){
        // Only one toast exists at a time, so any previous toast and its timer are removed first.
        CloseNotificationToast();
        TextBlock title=new TextBlock{Text=name,FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=Brush("#F4F7FF"),TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=268};
        TextBlock text=new TextBlock{Text=body,FontSize=12,Foreground=Brush("#AFBED5"),Margin=new Thickness(0,4,0,0)};
        StackPanel content=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
        content.Children.Add(title);content.Children.Add(text);

        Button close=new Button{Content="×",Width=30,Height=30,Padding=new Thickness(0),Background=Brush("#17202F"),Foreground=Brush("#AFBED5"),BorderThickness=new Thickness(0),FontSize=19,VerticalAlignment=VerticalAlignment.Top,ToolTip="Dismiss notification"};
        DockPanel layout=new DockPanel{LastChildFill=true};DockPanel.SetDock(close,Dock.Right);layout.Children.Add(close);layout.Children.Add(content);
        Border shell=new Border{
            Padding=new Thickness(16,14,12,14),CornerRadius=new CornerRadius(15),BorderThickness=new Thickness(1),BorderBrush=Brush("#34445F"),Background=Brush("#111925"),
            Effect=new DropShadowEffect{Color=Colors.Black,Opacity=0.38,BlurRadius=22,ShadowDepth=5},
            Child=layout
        };
        // The toast starts fully transparent and does not take focus (ShowActivated is false) or
        // appear in the taskbar. It is faded in after Show.
        Window toast=new Window{Title=T("Illusion notification"),Width=360,Height=92,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,ShowActivated=false,Topmost=true,AllowsTransparency=true,Background=Brush("#00000000"),Opacity=0,Content=shell};
        AutomationProperties.SetName(toast,"Illusion message notification");
        AutomationProperties.SetName(title,"Message from "+name);AutomationProperties.SetName(text,body);
        Rect area=SystemParameters.WorkArea;
        // Places the toast in the bottom-right of the work area, at least 12 from the top and left
        // edges. For a 1920×1040 area, Left = max(12, 1920-360-18) = 1542 and Top = max(12,
        // 1040-92-18) = 930.
        toast.Left=Math.Max(area.Left+12,area.Right-toast.Width-18);
        toast.Top=Math.Max(area.Top+12,area.Bottom-toast.Height-18);
        toast.MouseLeftButtonUp+=delegate(object sender,MouseButtonEventArgs e){
            // Clicks whose source is a Button are left to the button's own handler; any other
            // click restores the main window if minimized, activates it and dismisses the toast.
            if(e.OriginalSource is Button)return;
            if(Window.WindowState==WindowState.Minimized)Window.WindowState=WindowState.Normal;
            Window.Activate();CloseNotificationToast();
        };
        close.Click+=delegate{CloseNotificationToast();};
        toast.Closed+=delegate{
            // The shared fields are cleared only if this toast is still the current one, so a late
            // close of an old toast cannot wipe a newer toast's state.
            if(ReferenceEquals(notificationToast,toast)){
                notificationToast=null;
                if(notificationToastTimer!=null){notificationToastTimer.Stop();notificationToastTimer=null;}
            }
        };
        notificationToast=toast;toast.Show();
        toast.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(180)));
        notificationToastTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(5)};
        // After 5 seconds the toast fades out over 220 ms and closes 240 ms later, just after the
        // fade ends. A toast that was replaced in the meantime is skipped.
        notificationToastTimer.Tick+=delegate{
            notificationToastTimer.Stop();
            if(ReferenceEquals(notificationToast,toast)){
                toast.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(1,0,TimeSpan.FromMilliseconds(220)));
                DispatcherTimer closeTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(240)};
                closeTimer.Tick+=delegate{closeTimer.Stop();toast.Close();};
                closeTimer.Start();
            }
        };
        notificationToastTimer.Start();
    }

    void CloseNotificationToast(){
        if(notificationToastTimer!=null){notificationToastTimer.Stop();notificationToastTimer=null;}
        // The field is set to null before Close, so the toast's Closed handler sees it is no
        // longer current and leaves the shared fields alone.
        if(notificationToast!=null){Window old=notificationToast;notificationToast=null;old.Close();}
    }

    /// <summary>
    /// An empty or null text hides the notice panel; the error flag only chooses the background
    /// brush.
    /// </summary>
    void ShowNotice(string text,bool error=false){Get<Border>("NoticePanel").Visibility=string.IsNullOrEmpty(text)?Visibility.Collapsed:Visibility.Visible;Get<TextBlock>("NoticeText").Text=text;Get<Border>("NoticePanel").Background=Brush(error?"#30212D":"#17253B");}

    void Connection(bool connected){
        sessionConnected=connected;
        Get<TextBlock>("ConnectionLabel").Text=connected?"●  "+T("Live connection")+(cloudLiveActive?" · "+T("Cloud"):""):"○  "+T("Reconnecting…");
        Get<TextBlock>("ConnectionLabel").Foreground=Brush(connected?"#79DDB5":"#E8B67C");
        // While connected, the status line shows how many messages are queued in the outbox, or
        // keyboard hints when none are queued.
        Get<TextBlock>("StatusLabel").Text=connected?T("Live connection · encrypted message bodies.")+(outbox.Count>0?" · "+outbox.Count+" "+T("queued"):" · "+T("Ctrl+K find someone / Ctrl+F search chat")):T("Offline · Your drafts and queued messages are safe on this device");
        // Going live clears any notice that is showing.
        if(connected)ShowNotice("",false);
    }

    static void AtomicWrite(string path,string text){
        // The text is first written in full to path.tmp, replacing any leftover temp file. The
        // temp file then replaces the existing target, or is renamed to the target if none exists.
        File.WriteAllText(path+".tmp",text);
        if(File.Exists(path))File.Replace(path+".tmp",path,null);else File.Move(path+".tmp",path);
    }

    /// <summary>
    /// Stores composer text and the pending reply under the open chat's id, removing the entries
    /// when the text is empty or there is no reply. It does nothing while no user or chat is set,
    /// or while a draft is being restored.
    /// </summary>
    void CaptureDraft(){if(me==null || peer==null || restoringDraft)return;string id=(string)peer["id"];string text=Get<TextBox>("Composer").Text;if(text.Length>0)drafts[id]=text;else drafts.Remove(id);if(reply!=null)replyDrafts[id]=reply;else replyDrafts.Remove(id);}
}
}
