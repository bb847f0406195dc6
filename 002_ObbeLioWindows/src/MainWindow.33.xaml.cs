using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using ObbeLio.Core;

namespace ObbeLio.Windows;

public sealed partial class MainWindow : Window
{
	private async Task EmploymentDialogAsync(Func<object> payload,string title,params UIElement[] fields)
	{
		// Owner, client and key are captured up front so the save runs against the session the
		// dialog was opened in, even if those fields change meanwhile.
		var owner=SessionOwner;var client=api;var key=EmploymentPendingKey;var feedback=UI.Muted("");
		var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=title,Content=new ScrollViewer{Content=UI.Stack(fields.Concat(new[]{feedback}).ToArray())},PrimaryButtonText="Save decision",CloseButtonText="Cancel"};
		// The click is always cancelled and the button deferred so the dialog stays open while the
		// save runs; only a recorded change, or a non-idle state afterwards, hides it. The request
		// is written to the pending store before the call so an interrupted save survives and
		// triggers a reload later.
		bool changed=false;dialog.PrimaryButtonClick+=async(_,args)=>{args.Cancel=true;var deferral=args.GetDeferral();try{var request=payload();await store.SaveAsync(key,request);LocalEmployee?employee;var clear=await RunExpectedChangeAsync(new("Employment change",async()=>(employee=await client.SetEmploymentAsync(request))is null?"The employee's current details changed. The update log has been refreshed.":"The change for "+employee.FullName+" was recorded at "+(employee.EffectiveTo??"now")+". The update log has been refreshed."),owner);if(clear)store.Remove(EmploymentPendingKey);try{await LoadArea();}catch(ApiException exception){if(!IsSessionRole(exception))await EmploymentDialogAsync(payload,title,fields);}clear=!Idle||clear;if(clear)dialog.Hide();}catch(ApiException exception)when(exception.StatusCode is 401 or 403){Disconnected();await ShowNoticeAsync("Session expired","Sign in or refresh access to continue.");dialog.Hide();}catch(Exception exception)when(exception is not ApiException&&!cancellationSource.IsCancellationRequested){UpdateFailure(Operation,exception);feedback.Text=UpdateMessage;}finally{busy=false;deferral.Complete();}};
		await UI.ShowThemedAsync(dialog);if(changed||await store.ReadAsync<PendingEmployment>(key)is not null)await LoadArea(null);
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
	private async Task LeaveForm(string title,UIElement[] fields,Func<object> payload,bool planning,bool request)
	{
		var owner=SessionOwner;var client=api;var pendingKey=LeavePendingKey;var feedback=UI.Muted("");
		var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=title,Content=new ScrollViewer{Content=UI.Stack(fields.Concat(new[]{feedback}).ToArray())},PrimaryButtonText="Save",CloseButtonText="Cancel"};
		// The value is stored as pending before saving and cleared only when the change completes;
		// a 401 or 403 drops the session and closes the dialog instead of showing an inline error.
		bool changed=false;dialog.PrimaryButtonClick+=async(_,args)=>{args.Cancel=true;var deferral=args.GetDeferral();try{var value=payload();await store.SaveAsync(pendingKey,value);var clear=await RunExpectedChangeAsync(new(planning?"Leave plan":"Leave request",async()=>await client.SaveLeaveAsync(value,planning,request)),owner);if(clear)store.Remove(pendingKey);changed=clear;if(clear)dialog.Hide();}catch(ApiException exception)when(exception.StatusCode is 401 or 403){Disconnected();await ShowNoticeAsync("Session expired","Sign in or refresh access to continue.");dialog.Hide();}catch(Exception exception)when(exception is not ApiException&&!cancellationSource.IsCancellationRequested){UpdateFailure(Operation,exception);feedback.Text=UpdateMessage;}finally{deferral.Complete();}};
		// The area reloads after closing when a save finished or a pending leave entry is still
		// stored, including after a cancel.
		await UI.ShowThemedAsync(dialog);if(changed||await store.ReadAsync<PendingLeave>(pendingKey)is not null)await LoadArea(null);
	}
	private async Task LeavePlanDialogAsync(LeavePlanRow row)
	{
		// Units are stored in thousandths of a day, so 2500 shows as 2.5 days.
		var panel=UI.Stack(new UIElement[]{UI.Text(row.FirstDate+" to "+row.LastDate,14,false),UI.Text((row.UnitsMilli/1000m).ToString()+" days · "+row.Status,14,false),UI.Muted(row.Reason)});
		var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=row.Employee,Content=panel,CloseButtonText="Close"};
		if(row.CanChange){panel.Children.Add(UI.Action("Edit plan",()=>{dialog.Hide();_=EditLeavePlanAsync(row);},false));foreach(var chosen in new[]{"submit","cancel"})panel.Children.Add(UI.Action(chosen=="submit"?"Request these dates":"Cancel plan",()=>{dialog.Hide();_=ChangeLeavePlanAsync(row,chosen);},chosen=="submit"));}
		await UI.ShowThemedAsync(dialog);
	}
}
