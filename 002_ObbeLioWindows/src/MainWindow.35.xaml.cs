using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ObbeLio.Core;
using ObbeLio.Windows.Infrastructure;
using VisualExtensions = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview;
namespace ObbeLio.Windows;
public sealed partial class MainWindow : Window
{
  async Task ShowNoticeAsync(string title,string message)
  {
    await UI.ShowThemedAsync(new ContentDialog{XamlRoot=Root.XamlRoot,Title=title,Content=UI.Text(message,14,false),CloseButtonText="Close"});
  }
  async Task MoveMoneyAsync(string action,DalnomexWorkspace workspace)
  {
    var owner=CaptureConnection();
    var amount=new TextBox{Header="Amount · ZMW",PlaceholderText="0.00",MaxLength=15};
    var network=new ComboBox{Header="Network",ItemsSource=new[]{"Airtel Money","MTN MoMo","Zamtel Kwacha"},SelectedIndex=0,HorizontalAlignment=HorizontalAlignment.Stretch};
    var phone=new TextBox{Header="Mobile-money number",PlaceholderText="097 123 4567",MaxLength=30};
    var name=new TextBox{Header="Account holder",Text=session.Name,MaxLength=160};
    var error=UI.Alert("","",InfoBarSeverity.Informational);error.IsOpen=false;DalnomexReviewRequest? request=null;
    var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=action=="fund"?"Add salary money":"Withdraw retail earnings",Content=UI.Stack(amount,network,phone,name,error),PrimaryButtonText="Review",CloseButtonText="Cancel"};
    // The amount is parsed with the invariant culture, so "1,234.50" reads as 1234.50 whatever the
    // machine locale. Zero, negative or unparsable amounts and a blank number keep the dialog open
    // with the message shown.
    dialog.PrimaryButtonClick+=(_,e)=>{if(!decimal.TryParse(amount.Text,NumberStyles.Number,CultureInfo.InvariantCulture,out var value)||value<=0||string.IsNullOrWhiteSpace(phone.Text)){error.Message="Enter an amount and a mobile-money number.";error.IsOpen=true;e.Cancel=true;return;}request=new DalnomexReviewRequest(action,value,network.SelectedItem as string??"",phone.Text.Trim(),name.Text.Trim());};
    // The connection is captured before the dialog opens, so a request typed under an earlier
    // connection is dropped instead of being sent on a newer one.
    if(await UI.ShowThemedAsync(dialog)!=ContentDialogResult.Primary||request is null||!SameConnection(owner))return;
    // The second argument is true only for a withdrawal when the workspace grants both
    // CompanyAdmin and ApproveWithdrawals; funding always passes false.
    await ReviewMoney(request,action=="withdraw"&&workspace.Permissions.CompanyAdmin&&workspace.Permissions.ApproveWithdrawals);
  }
  async Task ReviewEmploymentAsync(EmploymentOptions options)
  {
    var owner=SessionOwner;
    var emp=new ComboBox{Header="Employee",ItemsSource=options.People};var mgr=new ComboBox{Header="Review manager",ItemsSource=options.People};var pack=new ComboBox{Header="Compliance pack",ItemsSource=options.Packs};
    var kind=new ComboBox{Header="Review",ItemsSource=new[]{"Probation","Notice","Retirement forecast"},SelectedIndex=0};var on=new CalendarDatePicker{Header="Decision date",Date=DateTimeOffset.Now};
    var given=new CalendarDatePicker{Header="Notice given",Date=DateTimeOffset.Now};var last=new CalendarDatePicker{Header="Last working date",Date=DateTimeOffset.Now};
    var separation=new ComboBox{Header="Separation reason",ItemsSource=new[]{"Resignation","Termination","Redundancy","Retirement","Contract end","Death"},SelectedIndex=0};
    var waiver=new CheckBox{Content="Unserved notice waived by agreement"};var pay=new CheckBox{Content="Unserved notice is due as notice pay"};
    var reason=new TextBox{Header="Reason / document reference",MaxLength=4000,AcceptsReturn=true};
    var notice=UI.Stack(given,last,separation,waiver,pay);notice.Visibility=Visibility.Collapsed;
    // The notice fields only matter for a Notice review, so they are shown only when it is
    // selected.
    kind.SelectionChanged+=(_,_)=>notice.Visibility=Equals(kind.SelectedItem,"Notice")?Visibility.Visible:Visibility.Collapsed;
    var feedback=UI.Muted("");Dictionary<string,object?>? input=null;EmploymentTermDecision? review=null;
    var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title="New employment review",Content=new ScrollViewer{Content=UI.Stack(kind,Row("Find employee",emp),emp,Row("Find manager",mgr),mgr,pack,on,notice,reason,feedback)},PrimaryButtonText="Review terms",CloseButtonText="Cancel"};
    // The deferral holds the dialog while the calculation runs. Each press sends a fresh
    // request_id and idempotency key, so a recalculation is never treated as a repeat of an
    // earlier one. Notice fields are sent even when the review kind is not Notice.
    dialog.PrimaryButtonClick+=async(_,e)=>{var d=e.GetDeferral();try{feedback.Text="Calculating exact terms…";var command=new Dictionary<string,object?>{["request_id"]=Guid.NewGuid(),["idempotency_key"]=Guid.NewGuid().ToString(),["employee_id"]=((EmploymentPerson)emp.SelectedItem).Id,["manager_id"]=((EmploymentPerson)mgr.SelectedItem).Id,["kind"]=kind.Selected(),["pack"]=pack.Selected(),["decision_date"]=on.Date.Value.LocalDateTime.Date,["notice_given"]=given.Date.Value.LocalDateTime.Date,["last_working_date"]=last.Date.Value.LocalDateTime.Date,["separation_reason"]=separation.Selected(),["notice_waived"]=waiver.IsChecked==true,["notice_pay"]=pay.IsChecked==true,["reason"]=reason.Text.Trim()};
      // The dialog is kept open after a successful calculation so the user can read the result.
      // input and review are set only once the calculation succeeds, so a failed attempt leaves
      // any earlier result in place.
      var result=await api.CalculateAsync(command);input=command;review=result;dialog.CloseButtonText="Cancel";e.Cancel=true;feedback.Text="Review both computations and the imported policy/model interval, then confirm.";}catch(Exception error){ShowError(error);e.Cancel=true;}finally{d.Complete();}};
    await UI.ShowThemedAsync(dialog);
    // Confirmation follows whichever button closes the dialog, as long as one calculation
    // succeeded and the session is unchanged.
    if(input is null||review is null||owner!=SessionOwner)return;
    // The save carries the revision of the reviewed calculation, which ties the confirmation to
    // the exact terms the user saw.
    input["review_revision"]=review.Revision;
    await EmploymentForm("Confirm employment terms",new UIElement[]{UI.Table(new[]{"Term","Resolved value"},EmploymentLabels.Summary(review.Terms).Select(v=>new[]{v.Label,v.Value})),UI.Muted(reason.Text)},()=>api.SaveAsync(input,connectionLifetime.Token));
  }
  async Task LeaveAsync()
  {
    // The first load uses an empty search with a limit of 1, which fills the leave types and a
    // minimal employee list before any search.
    var owner=SessionOwner;var index=await api.LeaveAccountsAsync("",1,connectionLifetime.Token);
    if(owner!=SessionOwner)return;
    var employee=new ComboBox{Header="Employee",ItemsSource=index.People};
    var type=new ComboBox{Header="Leave type",ItemsSource=index.LeaveTypes};
    var from=new CalendarDatePicker{Header="From",Date=DateTimeOffset.Now};var until=new CalendarDatePicker{Header="Through",Date=DateTimeOffset.Now};
    var duration=new ComboBox{Header="Duration",ItemsSource=new[]{"Full days","First half","Second half"},SelectedIndex=0};
    var reason=new TextBox{Header="Reason",MaxLength=4000,AcceptsReturn=true};var feedback=UI.Muted("");
    // A new result set replaces the employee list. The previous choice is kept by Id if it is
    // still present and cleared otherwise. Cancelled searches are ignored silently, and results
    // that arrive after the session changes are discarded.
    var search=Search("Find an employee",async word=>{try{var next=await api.LeaveAccountsAsync(word,limit:20,connectionLifetime.Token);if(owner==SessionOwner){var previous=(Person?)employee.SelectedItem;employee.ItemsSource=next.People;employee.SelectedItem=previous is null?null:next.People.FirstOrDefault(p=>p.Id==previous.Id);}}catch(OperationCanceledException){}catch(Exception error){ShowError(error);}});
    ReportLeaveCommand? input=null;LeaveReview? review=null;
    var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title="Request leave",Content=new ScrollViewer{Content=UI.Stack(search,employee,type,from,until,duration,reason,feedback)},PrimaryButtonText="Review request",CloseButtonText="Cancel"};
    dialog.PrimaryButtonClick+=async(_,e)=>{var d=e.GetDeferral();try{feedback.Text="Calculating dates and balance…";
      // Duration index 0 is full days, 1 the first half and 2 the second half. Picker dates keep
      // only the local calendar day, so any time of day is dropped.
      var command=new ReportLeaveCommand(Guid.NewGuid(),Guid.NewGuid().ToString(),((Person)employee.SelectedItem).Id,(LeaveTypeOption)type.SelectedItem,from.Date.Value.LocalDateTime.Date,until.Date.Value.LocalDateTime.Date,duration.SelectedIndex switch{1=>LeaveDurationCodes.FirstHalf,2=>LeaveDurationCodes.SecondHalf,_=>LeaveDurationCodes.FullDays},reason.Text.Trim());
      // As with employment reviews, a successful calculation keeps the dialog open, and
      // confirmation runs after it closes.
      var result=await api.CalculateLeaveAsync(command);input=command;review=result;e.Cancel=true;}catch(Exception error){ShowError(error);e.Cancel=true;}finally{d.Complete();}};
    await UI.ShowThemedAsync(dialog);
    if(input is null||review is null||owner!=SessionOwner)return;
    await LeaveForm("Confirm leave request",new UIElement[]{UI.Text(employee.SelectedItem?.ToString()??"",20,true),UI.Text(type.SelectedItem?.ToString()??"",14),UI.Text(string.Join(", ",review.Dates)),UI.Muted(input.Reason)},()=>api.ReportLeaveAsync(input,connectionLifetime.Token),true,false);
  }
}
