/*
 * Builds the window's modal request dialogs for moving mobile money, reviewing employment terms
 * and requesting leave. Each dialog records the current session or connection before awaiting and
 * drops its result if that changed meanwhile. Input is checked in the primary-button handler, and
 * setting e.Cancel keeps the dialog open on bad input. The employment and leave dialogs first ask
 * the server for a review while staying open, then pass the reviewed input and the review's
 * revision to a separate confirmation form.
 */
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
namespace ObbeLio.Windows;
public sealed partial class MainWindow : Window
{
  /// <summary>
  /// Shows a themed dialog with only a Close button and the message at size 14, finishing when it
  /// is dismissed.
  /// </summary>
  async Task ShowNoticeAsync(string title,string message)
  {
    await UI.ShowThemedAsync(new ContentDialog{XamlRoot=Root.XamlRoot,Title=title,Content=UI.Text(message,14,false),CloseButtonText="Close"});
  }
  /// <summary>
  /// An action of "fund" gives the salary title, and any other value gives the withdrawal title,
  /// but only "withdraw" can turn on the approval flag at the end.
  /// </summary>
  async Task MoveMoneyAsync(string action,DalnomexWorkspace workspace)
  {
    // Captured before the dialog opens, so a request made after the connection changed while the
    // dialog was open is discarded.
    var owner=CaptureConnection();
    var amount=new TextBox{Header="Amount · ZMW",PlaceholderText="0.00",MaxLength=15};
    var network=new ComboBox{Header="Network",ItemsSource=new[]{"Airtel Money","MTN MoMo","Zamtel Kwacha"},SelectedIndex=0,HorizontalAlignment=HorizontalAlignment.Stretch};
    var phone=new TextBox{Header="Mobile-money number",PlaceholderText="097 123 4567",MaxLength=30};
    var name=new TextBox{Header="Account holder",Text=session.Name,MaxLength=160};
    // The error bar starts hidden, and request stays null unless Review passes validation, so
    // Cancel leads nowhere.
    var error=UI.Alert("","",InfoBarSeverity.Informational);error.IsOpen=false;DalnomexReviewRequest? request=null;
    var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title=action=="fund"?"Add salary money":"Withdraw retail earnings",Content=UI.Stack(amount,network,phone,name,error),PrimaryButtonText="Review",CloseButtonText="Cancel"};
    // The amount is parsed with the invariant culture, so "1,250.50" becomes 1250.50 on any
    // locale. A zero or negative amount, or a blank number, shows the error and cancels the close.
    // With no network selected, the network becomes an empty string.
    dialog.PrimaryButtonClick+=(_,e)=>{if(!decimal.TryParse(amount.Text,NumberStyles.Number,CultureInfo.InvariantCulture,out var value)||value<=0||string.IsNullOrWhiteSpace(phone.Text)){error.Message="Enter an amount and a mobile-money number.";error.IsOpen=true;e.Cancel=true;return;}request=new DalnomexReviewRequest(action,value,network.SelectedItem as string??"",phone.Text.Trim(),name.Text.Trim());};
    if(await UI.ShowThemedAsync(dialog)!=ContentDialogResult.Primary||request is null||!SameConnection(owner))return;
    // The flag is true only for a withdrawal in a workspace that grants both CompanyAdmin and
    // ApproveWithdrawals, and a fund request always passes false.
    await ReviewMoney(request,action=="withdraw"&&workspace.Permissions.CompanyAdmin&&workspace.Permissions.ApproveWithdrawals);
  }
  async Task ReviewEmploymentAsync(EmploymentOptions options)
  {
    // The dialog's state, its person searches and its review step live in EmploymentReviewForm.
    var form=new EmploymentReviewForm{window=this,owner=SessionOwner,feedback=UI.Muted("")};
    // The employee and manager lists share options.People, and each list is later handed to
    // form.PersonPicker, whose control sits just above it.
    var emp=new ComboBox{Header="Employee",ItemsSource=options.People};var mgr=new ComboBox{Header="Review manager",ItemsSource=options.People};var pack=new ComboBox{Header="Compliance pack",ItemsSource=options.Packs};
    var kind=new ComboBox{Header="Review",ItemsSource=new[]{"Probation","Notice","Retirement forecast"},SelectedIndex=0};var on=new CalendarDatePicker{Header="Decision date",Date=DateTimeOffset.Now};
    var given=new CalendarDatePicker{Header="Notice given",Date=DateTimeOffset.Now};var last=new CalendarDatePicker{Header="Last working date",Date=DateTimeOffset.Now};
    var separation=new ComboBox{Header="Separation reason",ItemsSource=new[]{"Resignation","Termination","Redundancy","Retirement","Contract end","Death"},SelectedIndex=0};
    var waiver=new CheckBox{Content="Unserved notice waived by agreement"};var pay=new CheckBox{Content="Unserved notice is due as notice pay"};
    var reason=new TextBox{Header="Reason / document reference",MaxLength=4000,AcceptsReturn=true};
    // The notice fields start collapsed while "Probation" is preselected, and form.OnKindChanged
    // handles later changes of kind.
    var notice=UI.Stack(given,last,separation,waiver,pay);notice.Visibility=Visibility.Collapsed;
    form.notice=notice;form.kind=kind;form.employee=emp;form.manager=mgr;form.pack=pack;form.on=on;form.given=given;form.last=last;form.separation=separation;form.waiver=waiver;form.pay=pay;form.reason=reason;
    kind.SelectionChanged+=form.OnKindChanged;
    form.dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title="New employment review",Content=new ScrollViewer{Content=UI.Stack(kind,form.PersonPicker("Find employee",emp),emp,form.PersonPicker("Find manager",mgr),mgr,pack,on,notice,reason,form.feedback)},PrimaryButtonText="Review terms",CloseButtonText="Cancel"};
    // The review keeps the dialog open while the terms are calculated and closes it once they are
    // back. Notice fields are sent even when the review kind is not Notice.
    form.dialog.PrimaryButtonClick+=form.OnReviewClick;
    await UI.ShowThemedAsync(form.dialog);
    // Confirmation follows as long as one review succeeded and the session is unchanged.
    if(form.input is null||form.review is null||form.owner!=SessionOwner)return;
    // Stamps the revision of the terms that were shown into the stored input before confirmation.
    form.input["review_revision"]=form.review.Revision;
    // Lists each resolved term as a label and value row, with the reason text below it.
    await EmploymentForm("Confirm employment terms",new UIElement[]{UI.Table(new[]{"Term","Resolved value"},EmploymentLabels.Summary(form.review.Terms).Select(v=>new[]{v.Label,v.Value})),UI.Muted(reason.Text)},form.ReviewInput);
  }
  async Task LeaveAsync()
  {
    // The first load uses an empty search on page 1, which fills the leave types and a first
    // employee list before any search.
    var owner=SessionOwner;var index=await api.LeaveAccountsAsync("",1,connectionLifetime.Token);
    // A session change during the first load drops the dialog before it is built.
    if(owner!=SessionOwner)return;
    var employee=new ComboBox{Header="Employee",ItemsSource=index.People};
    var type=new ComboBox{Header="Leave type",ItemsSource=index.LeaveTypes};
    var from=new CalendarDatePicker{Header="From",Date=DateTimeOffset.Now};var until=new CalendarDatePicker{Header="Through",Date=DateTimeOffset.Now};
    var duration=new ComboBox{Header="Duration",ItemsSource=new[]{"Full days","First half","Second half"},SelectedIndex=0};
    var reason=new TextBox{Header="Reason",MaxLength=4000,AcceptsReturn=true};var feedback=UI.Muted("");
    // Each search replaces the employee list and reselects the previous employee by Id, clearing
    // the choice if that Id is gone. Results apply only while the session is unchanged,
    // cancellations are ignored, and other errors appear in the feedback text.
    var search=Search("Find an employee",async word=>{try{var next=await api.LeaveAccountsAsync(word,1,connectionLifetime.Token);if(owner==SessionOwner){var previous=(LeavePerson?)employee.SelectedItem;employee.ItemsSource=next.People;employee.SelectedItem=previous is null?null:next.People.FirstOrDefault(p=>p.Id==previous.Id);}}catch(OperationCanceledException){}catch(Exception error){feedback.Text=Friendly(error);}});
    // input and review are set together only after a successful review, and shown keeps the
    // employee and leave-type text as it was when reviewed.
    LeaveRequestInput? input=null;LeaveRequestReview? review=null;string[] shown={"",""};
    var dialog=new ContentDialog{XamlRoot=Root.XamlRoot,Title="Request leave",Content=new ScrollViewer{Content=UI.Stack(search,employee,type,from,until,duration,reason,feedback)},PrimaryButtonText="Review request",CloseButtonText="Cancel"};
    // The deferral makes the dialog wait for this async handler. e.Cancel is set even on success,
    // so the dialog stays open to show the result, and closing it afterwards leads to
    // confirmation.
    dialog.PrimaryButtonClick+=async(_,e)=>{var deferral=e.GetDeferral();try{feedback.Text="Calculating dates and balance…";
      // A missing choice throws an ArgumentException whose message is shown as written. Dates are
      // sent as yyyy-MM-dd, and a duration index of 1 or 2 picks a half day while any other index,
      // including -1, means full days.
      var command=new LeaveRequestInput((employee.SelectedItem as LeavePerson??throw new ArgumentException("Choose an employee.")).Id,(type.SelectedItem as LeaveChoice??throw new ArgumentException("Choose a leave type.")).Id,(from.Date??throw new ArgumentException("Choose the first leave date.")).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),(until.Date??throw new ArgumentException("Choose the last leave date.")).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),duration.SelectedIndex switch{1=>"first_half",2=>"second_half",_=>"full_day"},reason.Text.Trim());var picked=new[]{employee.SelectedItem?.ToString()??"",type.SelectedItem?.ToString()??""};
      // The fields are assigned only after the call returns, so a failed later review leaves an
      // earlier successful review in place.
      var result=await api.ReviewLeaveRequestAsync(command,connectionLifetime.Token);input=command;review=result;shown=picked;e.Cancel=true;feedback.Text="Review the dates, then close this form to confirm.";}catch(Exception error){feedback.Text=error is ArgumentException?error.Message:Friendly(error);e.Cancel=true;}finally{deferral.Complete();}};
    await UI.ShowThemedAsync(dialog);
    if(input is null||review is null||owner!=SessionOwner)return;
    // The review's revision is copied onto the input through a with-expression when the
    // confirmation form asks for its payload.
    await LeaveForm("Confirm leave request",new UIElement[]{UI.Text(shown[0],20,true),UI.Text(shown[1],14),UI.Text(string.Join(", ",review.Dates)),UI.Muted(input.Reason)},()=>input with{Revision=review.Revision},true,false);
  }
}
