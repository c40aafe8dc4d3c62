/*
 * Runs an import plugin's authorization for one external source in a modal window and reports
 * whether secrets were saved or kept for the session only. Start resets the UI and launches
 * AuthorizeAsync, which runs the store's authorization off the UI thread and passes in Apply for
 * QR and status updates and ChooseChild for a nested choice dialog. Both callbacks post their work
 * to the UI thread. The result leads to Finish, CloseNow or ShowError, and ShowError lets the user
 * retry. The flags busy, closed and closeAfter coordinate window closing, cancellation and a
 * one-second timer that reacts when the parent store locks.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using GaldaVio.Core.Import;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaVio.Desktop;
sealed class PluginAuthorizationDialog : Window
{
    readonly GaldaVioStore store;
    readonly ImportPlugin plugin;
    readonly ExternalSource source;
    readonly PluginQrView qr = new() { Width = 232, Height = 232 };
    readonly Border qrCard;
    readonly TextBlock status = Ui.Text(Localization.Get("PluginAuthReady"));
    readonly TextBlock expires = Ui.Text("",12,FontWeight.Normal,"AppMuted");
    readonly TextBlock feedback = Ui.Feedback("AppNegative");
    readonly ProgressBar progress = new() { IsIndeterminate=true, Height=4 };
    readonly RadioButton save = new() { Content=Localization.Get("PluginAuthSave"), IsChecked=true, GroupName="PluginAuthStorage" };
    readonly RadioButton session = new() { Content=Localization.Get("PluginAuthOnce"), GroupName="PluginAuthStorage" };
    readonly Button start;
    readonly Button cancel;
    readonly DispatcherTimer timer = new() { Interval=TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Cancellation source for the current attempt. Start replaces it each time, and Cancel, the
    /// Closing handler and CheckSession trigger it.
    /// </summary>
    CancellationTokenSource? run;
    ChildChoiceDialog? child;
    /// <summary>
    /// busy means an attempt is in flight. closed makes late UI callbacks do nothing. closeAfter
    /// turns any later result into a close. stopFailed blocks retries. challengeShown records that
    /// a QR appeared in this attempt.
    /// </summary>
    bool busy,closed,closeAfter,stopFailed,challengeShown;
    internal PluginAuthorizationDialog(GaldaVioStore store,ImportPlugin plugin,ExternalSource source)
    {
        this.store=store;this.plugin=plugin;this.source=source;
        Title=Localization.Get("PluginAuthTitle");Width=500;Height=650;MinWidth=460;MinHeight=540;CanResize=false;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        start=Ui.DialogButton(Localization.Get("PluginAuthStart"),Start,primary:true);
        cancel=Ui.DialogButton(Localization.Get("Cancel"),Cancel);cancel.IsCancel=true;
        var footer=Ui.DialogFooter(cancel,start);
        var header=Ui.Horizontal(10,Ui.IconTile(Glyph.SignIn,36),Ui.Text(Title,23,FontWeight.SemiBold));
        var hint=Wrapped(Localization.Get("PluginAuthHint"));
        var choose=new StackPanel{Spacing=5};
        choose.Children.Add(save);
        choose.Children.Add(Wrapped(Localization.Get("PluginAuthSaveHint"),12,"AppMuted"));
        choose.Children.Add(session);
        choose.Children.Add(Wrapped(Localization.Get("PluginAuthOnceHint"),12,"AppMuted"));
        var qrPanel=new StackPanel{Spacing=7,HorizontalAlignment=HorizontalAlignment.Center};
        qrPanel.Children.Add(qr);qrPanel.Children.Add(expires);
        qrCard=Ui.Card(qrPanel,new Thickness(12),false);qrCard.HorizontalAlignment=HorizontalAlignment.Center;qrCard.IsVisible=false;
        AutomationProperties.SetName(qr,Localization.Get("PluginAuthQr"));
        var body=new StackPanel{Spacing=10};
        body.Children.Add(Wrapped(source.Name,18,null,FontWeight.SemiBold));
        body.Children.Add(hint);body.Children.Add(choose);body.Children.Add(status);body.Children.Add(feedback);body.Children.Add(qrCard);
        Ui.SetLine(feedback,null);progress.IsVisible=false;
        var bottom=new StackPanel{Spacing=6};bottom.Children.Add(progress);bottom.Children.Add(footer);
        var grid=new Grid{Margin=new Thickness(16),RowDefinitions=new("Auto,*,Auto"),RowSpacing=9};
        var scroll=new ScrollViewer{Content=body};Grid.SetRow(scroll,1);Grid.SetRow(bottom,2);
        grid.Children.AddRange([header,scroll,bottom]);Content=grid;
        Ui.TrackActivity(this,store.Parent);
        timer.Tick+=(_,_)=>CheckSession();
        // Closing during an attempt is refused and becomes a cancellation, so the window stays
        // open until the store call returns and AuthorizeAsync calls CloseNow.
        Closing+=(_,e)=>{
            if(!busy)return;
            e.Cancel=true;closeAfter=true;cancel.IsEnabled=false;cancel.Content=Localization.Get("PluginAuthCancelling");
            Ui.SetLine(status,Localization.Get("PluginAuthCancelling"));run?.Cancel();
        };
        // Runs after every kind of close, so any open child dialog is dismissed and the token
        // source is released here.
        Closed+=(_,_)=>{closed=true;timer.Stop();run?.Dispose();run=null;qr.Clear();child?.Dismiss();child=null;};
        Opened+=(_,_)=>timer.Start();
    }
    void Start()
    {
        if(busy||stopFailed||closed)return;
        // A locked parent store ends the dialog instead of starting an attempt.
        if(!store.Parent.IsUnlocked){Close();return;}
        // The radio choice is read before the controls are disabled, and the per-attempt flags are
        // reset so a retry starts clean.
        bool saveSecrets=save.IsChecked==true;busy=true;closeAfter=false;challengeShown=false;run?.Dispose();
        save.IsEnabled=session.IsEnabled=start.IsEnabled=false;
        cancel.Content=Localization.Get("Cancel");cancel.IsEnabled=true;progress.IsVisible=true;
        Ui.SetLine(feedback,null);Ui.SetLine(expires,null);Ui.SetLine(status,Localization.Get("PluginAuthPreparing"));qr.Clear();
        // Not awaited, but AuthorizeAsync catches every exception itself, so no failure goes
        // unobserved.
        run=new();var token=run.Token;_=AuthorizeAsync(saveSecrets,token);
    }
    async Task AuthorizeAsync(bool saveSecrets,CancellationToken token)
    {
        try{
            // CancellationToken.None makes sure the store call always starts and reports
            // cancellation through its own result or exception. The continuation resumes on the UI
            // context that called Start.
            var result=await Task.Run(()=>store.AuthorizePluginAsync(plugin,source.Id,saveSecrets,Apply,ChooseChild,token),CancellationToken.None);
            if(closed)return;
            // Success finishes. Cancellation, a parent session that ended, a requested close or a
            // locked store closes quietly. Every other error stays visible so the user can retry.
            if(result.Error is null)Finish(saveSecrets);
            else if(result.Error is PluginImportError.Cancelled or PluginImportError.ParentSessionEnded||closeAfter||!store.Parent.IsUnlocked)CloseNow();
            else ShowError(result.Error.Value,result.ErrorDetail);
        }catch(OperationCanceledException){CloseNow();}
        catch(Exception ex){TechnicalLog.Current?.Error("OPERATION_FAILED",ex,"operation=plugin_authorize");if(!closed)ShowError(PluginImportError.InternalError);}
    }
    /// <summary>
    /// Called from the worker. Updates that arrive after the attempt ended or the window closed are
    /// dropped.
    /// </summary>
    void Apply(PluginAuthorizationUpdate update)=>Dispatcher.UIThread.Post(()=>{
        if(closed||!busy)return;
        switch(update){
            case PluginQrChallenge challenge:
                challengeShown=true;
                qr.Show(challenge.Size,challenge.Modules);qrCard.IsVisible=true;
                Ui.SetLine(status,Localization.Get("PluginAuthWaiting"));
                Ui.SetLine(expires,Localization.Format("PluginAuthExpires",Ui.DateTimeText(challenge.ExpiresAt)));
                break;
            case PluginAuthorizationStatus item:
                // "scanned" and "confirming" map to their own texts. Any other state, unknown ones
                // included, shows the waiting text.
                Ui.SetLine(status,Localization.Get(item.State switch{"scanned"=>"PluginAuthScanned","confirming"=>"PluginAuthConfirming",_=>"PluginAuthWaiting"}));
                break;
        }
    });
    /// <summary>
    /// Bridges the worker to a UI-thread dialog. RunContinuationsAsynchronously keeps the awaiting
    /// worker code from running inline on the UI thread inside TrySetResult. A failure is logged
    /// and resolves to null.
    /// </summary>
    Task<string?> ChooseChild(ImmutableArray<PluginChildChoice> choices,CancellationToken token)
    {
        var completion=new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async()=>{
            try{completion.TrySetResult(await ShowChild(choices,token));}
            catch(Exception ex){TechnicalLog.Current?.Error("OPERATION_FAILED",ex,"operation=choose_importer_child");completion.TrySetResult(null);}
        });
        return completion.Task;
    }
    async Task<string?> ShowChild(ImmutableArray<PluginChildChoice> choices,CancellationToken token)
    {
        // Returns null without opening a dialog once the attempt is over, cancelled or the store
        // is locked.
        if(closed||token.IsCancellationRequested||!busy||!store.Parent.IsUnlocked)return null;
        // Hides the QR and progress bar while the user picks an entry.
        qr.Clear();qrCard.IsVisible=false;Ui.SetLine(expires,null);progress.IsVisible=false;
        Ui.SetLine(status,Localization.Get("PluginAuthChildHint"));
        var dialog=new ChildChoiceDialog(choices,token,store.Parent);child=dialog;
        try{return await dialog.ShowDialog<string?>(this);}
        finally{
            child=null;
            // Restores the progress indicator only if the attempt is still running after the child
            // dialog closes.
            if(!closed&&busy){progress.IsVisible=true;Ui.SetLine(status,Localization.Get("PluginAuthConfirming"));}
        }
    }
    void ShowError(PluginImportError error,string? detail=null)
    {
        busy=false;progress.IsVisible=false;qr.Clear();qrCard.IsVisible=false;Ui.SetLine(expires,null);
        // A StopFailed error leaves Start and the storage choices disabled for good. Any other
        // error allows another attempt.
        stopFailed=error==PluginImportError.StopFailed;save.IsEnabled=session.IsEnabled=!stopFailed;start.IsEnabled=!stopFailed;
        start.Content=Localization.Get("PluginAuthRestart");cancel.Content=Localization.Get("Close");cancel.IsEnabled=true;
        // A Timeout after a QR was shown reads as an expired code. Otherwise the key is built from
        // the error name, for example "ImporterError" plus "Timeout".
        Ui.SetLine(status,error==PluginImportError.Timeout&&challengeShown?Localization.Get("PluginAuthExpired"):Localization.Get("ImporterError"+error));
        // An optional detail code is looked up under the "PluginAuthDetail_" prefix.
        var detailText=detail is null?null:Localization.Localized("PluginAuthDetail_"+detail);
        Ui.SetLine(feedback,detailText);
    }
    /// <summary>
    /// busy is cleared before Close so the Closing handler lets the close through, and the outcome
    /// becomes the dialog result.
    /// </summary>
    void Finish(bool saved){busy=false;progress.IsVisible=false;qr.Clear();qrCard.IsVisible=false;Ui.SetLine(expires,null);child?.Dismiss();child=null;closed=true;Close(new PluginAuthorizationOutcome(saved));}
    void CloseNow(){busy=false;child?.Dismiss();child=null;closed=true;Close();}
    /// <summary>
    /// When idle this just closes. During an attempt it requests cancellation, and AuthorizeAsync
    /// closes the window afterwards.
    /// </summary>
    void Cancel(){if(!busy){Close();return;}closeAfter=true;cancel.IsEnabled=false;cancel.Content=Localization.Get("PluginAuthCancelling");Ui.SetLine(status,Localization.Get("PluginAuthCancelling"));run?.Cancel();}
    /// <summary>
    /// Ticks every second. When the parent store locks, it closes an idle dialog or cancels a
    /// running attempt so it ends with a close.
    /// </summary>
    void CheckSession()
    {
        if(closed||store.Parent.IsUnlocked)return;
        if(!busy){Close();return;}
        closeAfter=true;cancel.IsEnabled=false;cancel.Content=Localization.Get("PluginAuthCancelling");
        Ui.SetLine(status,Localization.Get("ParentLocked"));run?.Cancel();
    }
    static TextBlock Wrapped(string text,int size=13,string? color=null,FontWeight weight=FontWeight.Normal)
    {
        var item=Ui.Text(text,size,weight,color);item.TextWrapping=TextWrapping.Wrap;return item;
    }

    /// <summary>
    /// Modal list that returns the chosen entry's id, or null when dismissed. It dismisses itself
    /// when the parent store locks or the token is cancelled.
    /// </summary>
    sealed class ChildChoiceDialog : Window
    {
        sealed record Item(string Id,string Label)
        {
            /// <summary>
            /// The ListBox shows items through ToString, so the label is displayed.
            /// </summary>
            public override string ToString()=>Label;
        }

        readonly CancellationTokenRegistration registration;
        readonly ParentAccess parent;
        readonly Button choose;
        readonly ListBox listing=new();
        readonly DispatcherTimer timer=new() { Interval=TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Makes sure CloseWith acts once and that the Closing handler lets only that close
        /// through.
        /// </summary>
        bool finished;

        internal ChildChoiceDialog(ImmutableArray<PluginChildChoice> choices,CancellationToken token,ParentAccess parent)
        {
            this.parent=parent;
            Title=Localization.Get("PluginAuthChildTitle");Width=430;Height=360;MinWidth=380;MinHeight=300;WindowStartupLocation=WindowStartupLocation.CenterOwner;
            listing.Classes.Add("ledger");
            AutomationProperties.SetName(listing,Localization.Get("PluginAuthChildTitle"));
            listing.ItemsSource=choices.Select(choice=>new Item(choice.Id,choice.Label)).ToArray();
            // Continue is enabled only while an item is selected.
            choose=Ui.DialogButton(Localization.Get("PluginAuthChildContinue"),()=>CloseWith(Selected?.Id),primary:true);
            choose.IsEnabled=false;
            var cancel=Ui.DialogButton(Localization.Get("Cancel"),Dismiss);cancel.IsCancel=true;
            listing.SelectionChanged+=(_,_)=>choose.IsEnabled=Selected is not null;
            var footer=Ui.DialogFooter(cancel,choose);
            var grid=new Grid{Margin=new Thickness(16),RowDefinitions=new("Auto,*,Auto"),RowSpacing=9};
            var header=new StackPanel{Spacing=5};
            header.Children.Add(Ui.Text(Title,21,FontWeight.SemiBold));
            header.Children.Add(Wrapped(Localization.Get("PluginAuthChildHint")));
            var scroll=new ScrollViewer{Content=listing};Grid.SetRow(scroll,1);Grid.SetRow(footer,2);
            grid.Children.Add(header);grid.Children.Add(scroll);grid.Children.Add(footer);
            Content=grid;
            Ui.TrackActivity(this,parent);
            timer.Tick+=(_,_)=>{if(!parent.IsUnlocked||token.IsCancellationRequested)Dismiss();};
            // Closing from the window chrome is turned into Dismiss, so the dialog result is null.
            Closing+=(_,e)=>{if(finished)return;e.Cancel=true;Dismiss();};
            Closed+=(_,_)=>{timer.Stop();registration.Dispose();listing.ItemsSource=null;};
            // The cancellation callback can run on any thread, so Dismiss is posted to the UI
            // thread.
            registration=token.Register(()=>Dispatcher.UIThread.Post(Dismiss));
            Opened+=(_,_)=>timer.Start();
        }
        Item? Selected=>listing.SelectedItem as Item;
        internal void Dismiss()=>CloseWith(null);
        void CloseWith(string? id)
        {
            if(finished)return;
            finished=true;listing.ItemsSource=null;Close(id);
        }
    }
}
