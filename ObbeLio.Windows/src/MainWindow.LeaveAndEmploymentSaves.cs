using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
	private async Task EmploymentForm(string title,UIElement[] fields,Func<object> payload)
	{
		// Owner, client and key are captured up front in EmploymentActionForm so the save runs against the session the
		// dialog was opened in, even if those fields change meanwhile; currentCheck keeps a changed session from storing
		// the pending operation.
		var form=new EmploymentActionForm{owner=SessionOwner,window=this,client=api,key=EmploymentPendingKey,payload=payload,feedback=UI.Muted("")};form.currentCheck=form.IsCurrent;var token=activeToken;var expired=false;var operation=Guid.NewGuid();
		form.dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=title,Content=new ScrollViewer{Content=UI.Stack(fields.Concat(new[]{form.feedback}).ToArray())},PrimaryButtonText="Save decision",CloseButtonText="Cancel"};
		// The click is always cancelled and the button deferred so the dialog stays open while the
		// save runs; only a confirmed change hides it. The operation id is written to the pending store before the call
		// so an interrupted save survives and can be checked or stopped later (RecoverEmployment). One id serves the
		// form until the server refuses it, so Save after a lost answer replays the same change.
		form.dialog.PrimaryButtonClick+=async(_,args)=>{args.Cancel=true;var deferral=args.GetDeferral();try{var request=form.payload();await store.SaveAsync(form.key,new PendingEmployment(operation),form.currentCheck);var receipt=await form.client.ChangeEmploymentAsync(request,operation,connectionLifetime.Token);var clear=receipt.Confirmed&&form.IsCurrent();if(clear)store.Remove(form.key);form.changed=clear;form.feedback.Text=receipt.Message;if(clear)form.dialog.Hide();}catch(ApiException exception)when(exception.StatusCode is 401 or 403){expired=true;form.dialog.Hide();await ConfirmSessionRejection(exception,token,connectionLifetime.Token);}catch(ApiException exception){store.Remove(form.key);operation=Guid.NewGuid();form.feedback.Text=Friendly(exception);}catch(Exception exception)when(!connectionLifetime.IsCancellationRequested){form.feedback.Text=exception is ArgumentException?exception.Message:Friendly(exception);}finally{deferral.Complete();}};
		await UI.ShowThemedAsync(form.dialog);if(expired){await ShowNoticeAsync("Session expired","Sign in or refresh access to continue.");return;}if(form.changed||await store.ReadAsync<PendingEmployment>(form.key)is not null)await LoadArea(null);
	}
	private async Task HoldSaleAsync()
	{
		if(!CanSwitchBasket||basket.Count==0)return;
		// At most 30 sales can be held at once.
		if(heldRetailBaskets.Count>=30){await ShowNoticeAsync("Held sales","Resume or remove a held sale before saving another.");return;}
		var connection=CaptureConnection();var operation=basketOperation;var reference=new TextBox{Header="Reference or customer name",MaxLength=80};
		var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title="Hold this sale",Content=reference,PrimaryButtonText="Hold sale",CloseButtonText="Cancel"};
		// The dialog awaits user input, so the connection, basket operation and basket contents
		// are checked again before holding.
		if(await UI.ShowThemedAsync(dialog)!=ContentDialogResult.Primary||!SameConnection(connection)||!CanSwitchBasket||basketOperation!=operation||basket.Count==0)return;
		// A blank reference falls back to the first eight hex digits of the operation id, e.g.
		// "Basket 3F2A9C1B".
		var name=reference.Text.Trim();if(name.Length==0)name="Basket "+operation.ToString("N").Substring(0,8).ToUpperInvariant();
		var held=new HeldRetailBasket(operation,name,DateTimeOffset.UtcNow,basket.ToArray());
		await SwitchRetailBasket(connection,operation,Guid.NewGuid(),Array.Empty<BasketLine>(),heldRetailBaskets.Append(held).ToArray());
	}
	private async Task LeaveForm(string title,UIElement[] fields,Func<object> payload,bool request,bool planning=false)
	{
		var form=new LeaveActionForm{owner=SessionOwner,window=this,client=api,pendingKey=LeavePendingKey,payload=payload,request=request,planning=planning,feedback=UI.Muted("")};form.currentCheck=form.IsCurrent;var token=activeToken;var expired=false;var operation=Guid.NewGuid();
		form.dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=title,Content=new ScrollViewer{Content=UI.Stack(fields.Concat(new[]{form.feedback}).ToArray())},PrimaryButtonText="Save",CloseButtonText="Cancel"};
		// The operation id is stored as pending before saving and cleared only when the change is confirmed, and it is
		// kept until the server refuses it, so Save after a lost answer replays the same change;
		// a 401 or 403 drops the session and closes the dialog, and the notice follows once it has closed. Leave requests go to
		// the request commands, plans and blackouts to the planner commands, and the rest to the ledger commands.
		form.dialog.PrimaryButtonClick+=async(_,args)=>{args.Cancel=true;var deferral=args.GetDeferral();try{var value=form.payload();var ct=connectionLifetime.Token;await store.SaveAsync(form.pendingKey,new PendingLeave(operation),form.currentCheck);var receipt=await(form.request?form.client.ChangeLeaveRequestAsync(value,operation,ct):form.planning?form.client.ChangeLeavePlanAsync(value,operation,ct):form.client.LeaveCommandAsync(value,operation,ct));var clear=receipt.Confirmed&&form.IsCurrent();if(clear)store.Remove(form.pendingKey);form.changed=clear;form.feedback.Text=receipt.Message;if(clear)form.dialog.Hide();}catch(ApiException exception)when(exception.StatusCode is 401 or 403){expired=true;form.dialog.Hide();await ConfirmSessionRejection(exception,token,connectionLifetime.Token);}catch(ApiException exception){store.Remove(form.pendingKey);operation=Guid.NewGuid();form.feedback.Text=Friendly(exception);}catch(Exception exception)when(!connectionLifetime.IsCancellationRequested){form.feedback.Text=exception is ArgumentException?exception.Message:Friendly(exception);}finally{deferral.Complete();}};
		// The area reloads after closing when a save finished or a pending leave entry is still
		// stored, including after a cancel.
		await UI.ShowThemedAsync(form.dialog);if(expired){await ShowNoticeAsync("Session expired","Sign in or refresh access to continue.");return;}if(form.changed||await store.ReadAsync<PendingLeave>(form.pendingKey)is not null)await LoadArea(null);
	}
	private async Task LeavePlanDialogAsync(LeavePlanRow row)
	{
		// Units are stored in thousandths of a day, so 2500 shows as 2.5 days.
		var panel=UI.Stack(new UIElement[]{UI.Text(row.FirstDate+" to "+row.LastDate,14,false),UI.Text((row.UnitsMilli/1000m).ToString()+" days · "+row.Status,14,false),UI.Muted(row.Reason)});
		var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=row.Employee,Content=panel,CloseButtonText="Close"};
		// Each action hides this dialog before its own form opens (LeavePlanActions, LeavePlanStatusChange).
		var plan=new LeavePlanActions{dialog=dialog,window=this,row=row};
		if(row.CanChange){panel.Children.Add(UI.Action("Edit plan",plan.Edit,false));foreach(var chosen in new[]{"submit","cancel"})panel.Children.Add(UI.Action(chosen=="submit"?"Request these dates":"Cancel plan",new LeavePlanStatusChange{chosen=chosen,plan=plan}.Confirm,chosen=="submit"));}
		await UI.ShowThemedAsync(dialog);
	}
}
