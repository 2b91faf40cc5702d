/*
 * Starts the game client against a friend's server. JoinAsync checks the typed address, account
 * and password, sets up a modern client copy when a profile is given, then probes the host's login
 * port and starts the client only if it answers. StartInfoIfReachableAsync holds the
 * probe-then-start decision without touching the window, and JoinAsync wraps it with the _probing
 * guard and IsDisposed checks.
 */
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
namespace OfflineDaoc.Launcher;
/// <summary>The Join Friend window.</summary>
internal sealed class JoinFriendForm : Form
{ private readonly string _root; private readonly ModernClientProfile? _profile; private readonly TextBox _host = Box(), _account = Box(), _password = Box(); private readonly Label _status = Line(8.5f, FontStyle.Regular, DaocTheme.GoldLight); private readonly Button _join = new RuneButton { Text = "JOIN", Width = 210, Height = 34, Accent = Color.FromArgb(110, 128, 70), Margin = new(4) };
  /// <summary>
  /// Set while the reachability probe runs; a second JOIN then starts nothing.
  /// </summary>
  private bool _probing;
  /// <summary>
  /// The layout has seven rows: title, note, the three input rows, a status row that stretches, and
  /// the button row.
  /// </summary>
  public JoinFriendForm(string root,ModernClientProfile? profile)
  { _root=root;_profile=profile;Text="Join Friend — DAoC Sandbox";ClientSize=new(560,360);MinimumSize=new(520,360);StartPosition=FormStartPosition.CenterParent;BackColor=DaocTheme.Void;ForeColor=DaocTheme.Text;Font=new("Georgia",8.5f);AutoScaleMode=AutoScaleMode.Dpi;
    var surface=new StoneSurface{Dock=DockStyle.Fill,Padding=new(14)};Controls.Add(surface);
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=7,BackColor=Color.Transparent,Padding=new(4)};layout.ColumnStyles.Add(new(SizeType.Absolute,150));layout.ColumnStyles.Add(new(SizeType.Percent,100));
    // Fixed heights for the title, the note and the three input rows; the next line gives the
    // status row the leftover height and the buttons 43.
    foreach(float height in new float[]{38,56,32,32,32}) layout.RowStyles.Add(new(SizeType.Absolute,height));
    layout.RowStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.Absolute,43));
    var title=new Label{Text="JOIN FRIEND",Dock=DockStyle.Fill,ForeColor=DaocTheme.GoldLight,Font=new("Georgia",18,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};layout.Controls.Add(title,0,0);layout.SetColumnSpan(title,2);
    var note=new Label{Text="Type the address your friend's Host for Friends window shows, and pick an account name and password for your friend's server. Your character is saved in your friend's world.",Dock=DockStyle.Fill,ForeColor=DaocTheme.Parchment,Font=new("Georgia",8.5f),TextAlign=ContentAlignment.MiddleLeft};layout.Controls.Add(note,0,1);layout.SetColumnSpan(note,2);
    _password.UseSystemPasswordChar=true;
    layout.Controls.Add(Caption("Friend's address"),0,2);layout.Controls.Add(_host,1,2);layout.Controls.Add(Caption("Account name"),0,3);layout.Controls.Add(_account,1,3);layout.Controls.Add(Caption("Password"),0,4);layout.Controls.Add(_password,1,4);
    layout.Controls.Add(_status,0,5);layout.SetColumnSpan(_status,2);
    var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,BackColor=Color.Transparent};buttons.Controls.Add(_join);layout.Controls.Add(buttons,0,6);layout.SetColumnSpan(buttons,2);surface.Controls.Add(layout);
    // AcceptButton lets Enter in any box click JOIN; the _probing check keeps repeated presses
    // from starting a second probe.
    _join.Click+=async(_, _)=>await JoinAsync();AcceptButton=_join;
  }

  /// <summary>
  /// The join decision: the client's start info (host, account, password) when the host answers
  /// on the client's login port, else null.
  /// </summary>
  internal static async Task<ProcessStartInfo?> StartInfoIfReachableAsync(JoinClient client,IPAddress host,string account,string password,TimeSpan timeout)
    => await JoinFriend.CanReachAsync(host,client.LoginPort,timeout)?client.CreateStartInfo(host,account,password):null;

  /// <summary>
  /// Each validation failure sets a red status and returns before _probing is set, so nothing has
  /// to be undone on those paths.
  /// </summary>
  private async Task JoinAsync()
  { if(_probing)return;
    if(!JoinFriend.TryParseHost(_host.Text,out var host,out var error)){SetStatus(error,DaocTheme.Danger);return;}
    string account=_account.Text,password=_password.Text;
    if(!JoinFriend.IsValidAccount(account)){SetStatus("Enter an account name: 1 to 20 letters and digits.",DaocTheme.Danger);return;}
    if(!JoinFriend.IsValidPassword(password)){SetStatus("Enter a password: 1 to 20 letters, digits or plain symbols.",DaocTheme.Danger);return;}
    // As ENTER REALM does: a modern client copy is set up or refreshed before it is started.
    if(_profile is not null&&!ModernClientSetupForm.EnsureSetUp(this,_profile,_root)){SetStatus("Your client is not set up; nothing was started.",DaocTheme.Danger);return;}
    // The client is chosen only after setup, so it reflects a copy EnsureSetUp has just refreshed.
    var client=JoinClient.For(_root,_profile);
    if(!client.IsInstalled){SetStatus($"No client to start: it needs game.dll in {client.ClientDirectory} and {client.Connector}.",DaocTheme.Danger);return;}
    // The flag and the disabled button are set before the first await, and the finally block below
    // resets both on every path out of the try.
    _probing=true;_join.Enabled=false;SetStatus($"Asking {host} on port {client.LoginPort}…",DaocTheme.GoldLight);
    try
    { var start=await StartInfoIfReachableAsync(client,host,account,password,TimeSpan.FromSeconds(5));
      // The window may have been closed while the probe ran; then nothing is started.
      if(IsDisposed)return;
      // A null start means the probe got no answer within the five seconds.
      if(start is null){SetStatus($"No answer from {host} on port {client.LoginPort}. Ask your friend to check that the server is running, Host for Friends is on and the firewall rules are added.",DaocTheme.Danger);return;}
      // Disposing the returned Process only frees its handle; the started client keeps running.
      Process.Start(start)?.Dispose();
      // The window closes only once the client has been started.
      Close();
    }
    catch(Exception exception){if(!IsDisposed)SetStatus("Could not start the client: "+exception.Message,DaocTheme.Danger);}
    finally{_probing=false;if(!IsDisposed)_join.Enabled=true;}
  }
  private void SetStatus(string text,Color color){_status.Text=text;_status.ForeColor=color;}
  private static Label Line(float size,FontStyle style,Color color)=>new(){AutoSize=false,Dock=DockStyle.Fill,ForeColor=color,Font=new("Georgia",size,style),TextAlign=ContentAlignment.MiddleLeft};
  private static Label Caption(string text)=>new(){Text=text,Dock=DockStyle.Fill,ForeColor=DaocTheme.Parchment,Font=new("Georgia",9,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};
  /// <summary>
  /// The shared look of the three input boxes: dark fill, single border, small vertical margin.
  /// </summary>
  private static TextBox Box()=>new(){Dock=DockStyle.Fill,BackColor=DaocTheme.PanelAlt,ForeColor=DaocTheme.Text,BorderStyle=BorderStyle.FixedSingle,Font=new("Georgia",9),Margin=new(0,3,0,3)};
}
