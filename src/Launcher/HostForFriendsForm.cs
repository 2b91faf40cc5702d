/*
 * Lets the user turn hosting and internet mode on or off, manage the Windows firewall rules for
 * the login TCP port and the UDP port, and copy an address to send to friends. Hosting and
 * internet mode are stored in the server config through HostForFriends. RefreshStateAsync is the
 * hub. Every action ends by re-reading the config into _current, redrawing the labels, asking
 * netsh whether both rules exist, and, in internet mode, asking the router on a background thread.
 * _current, _settings, _rulesPresent and _routerCheck are shared by the display, the firewall
 * change and the copy logic. Settings are loaded once the form is shown, before the first refresh.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
namespace OfflineDaoc.Launcher;
internal sealed class HostForFriendsForm : Form
{ private readonly string _runtime; private readonly Func<bool> _serverRunning; private readonly Label _state = Line(13, FontStyle.Bold, DaocTheme.GoldLight); private readonly Label _address = Line(9.5f, FontStyle.Bold, DaocTheme.Text); private readonly Label _internetState = Line(10, FontStyle.Bold, DaocTheme.GoldLight); private readonly Label _router = Line(8.5f, FontStyle.Regular, DaocTheme.Parchment); private readonly TextBox _friends = new() { Dock = DockStyle.Bottom, BackColor = DaocTheme.PanelAlt, ForeColor = DaocTheme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new("Georgia", 9), Margin = new(0, 3, 0, 0)}; private readonly Label _firewall = Line(9, FontStyle.Regular, DaocTheme.Parchment), _status = Line(8.5f, FontStyle.Regular, DaocTheme.GoldLight); private readonly Button _toggle = Action("TURN ON", Color.FromArgb(110, 128, 70)), _internetToggle = Action("INTERNET: TURN ON", Color.FromArgb(150, 112, 52)), _firewallButton = Action("ADD FIREWALL RULES", Color.FromArgb(65, 94, 145)), _copy = Action("COPY ADDRESS", Color.FromArgb(92, 84, 128)), _close = Action("CLOSE", DaocTheme.Iron);
  /// <summary>
  /// _current holds a default state until the first refresh reads the config. _routerCheck is
  /// cleared on every refresh, so it only ever holds the router answer for the present _current.
  /// _rulesPresent is the last netsh result for both rules.
  /// </summary>
  private HostForFriends.State _current = new(false, JoinClient.ClassicLoginPort, 10400, true, false); private HostForFriends.Settings _settings = new(); private HostForFriends.RouterCheck? _routerCheck; private bool _rulesPresent;
  public HostForFriendsForm(string runtime,Func<bool> serverRunning)
  { _runtime=runtime;_serverRunning=serverRunning;Text="Host for Friends — DAoC Sandbox";ClientSize=new(700,640);MinimumSize=new(660,620);StartPosition=FormStartPosition.CenterParent;BackColor=DaocTheme.Void;ForeColor=DaocTheme.Text;Font=new("Georgia",8.5f);AutoScaleMode=AutoScaleMode.Dpi;
    var surface=new StoneSurface{Dock=DockStyle.Fill,Padding=new(14)};Controls.Add(surface);
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=12,BackColor=Color.Transparent,Padding=new(4)};layout.ColumnStyles.Add(new(SizeType.Percent,100));
    // There are nine fixed rows, then a percent row that absorbs the spare height (row 9, the
    // status line), then two 43-pixel button rows. That makes twelve rows, matching RowCount.
    foreach(float height in new float[]{38,28,40,72,26,48,22,26,40}) layout.RowStyles.Add(new(SizeType.Absolute,height));
    layout.RowStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.Absolute,43));layout.RowStyles.Add(new(SizeType.Absolute,43));
    layout.Controls.Add(new Label{Text="HOST FOR FRIENDS",Dock=DockStyle.Fill,ForeColor=DaocTheme.GoldLight,Font=new("Georgia",18,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft},0,0);layout.Controls.Add(_state,0,1);layout.Controls.Add(_address,0,2);
    layout.Controls.Add(Note("Turn hosting on, add the firewall rules (Windows asks for permission), then start the server. Friends open JOIN FRIEND with your address and pick an account name and password for your server; their characters are saved in YOUR world. With Tailscale (both install it) or in your house, that's all."),0,3);
    layout.Controls.Add(_internetState,0,4);layout.Controls.Add(_router,0,5);layout.Controls.Add(Note("Friends' internet addresses (they search \"what is my IP\"), separated by commas:",true),0,6);layout.Controls.Add(_friends,0,7);
    layout.Controls.Add(_firewall,0,8);layout.Controls.Add(_status,0,9);
    // With RightToLeft flow the first control added sits rightmost, so the firewall button is on
    // the right and the hosting toggle on the left.
    var first=Buttons();first.Controls.Add(_firewallButton);first.Controls.Add(_internetToggle);first.Controls.Add(_toggle);layout.Controls.Add(first,0,10);
    var second=Buttons();second.Controls.Add(_close);second.Controls.Add(_copy);layout.Controls.Add(second,0,11);surface.Controls.Add(layout);
    _toggle.Click+=(_, _)=>Toggle();
    _internetToggle.Click+=(_, _)=>ToggleInternet();
    // Editing the friend list only redraws the firewall message and button. The firewall itself
    // changes only through ChangeFirewallAsync.
    _firewallButton.Click+=async(_, _)=>await ChangeFirewallAsync();_copy.Click+=(_, _)=>CopyAddress();_close.Click+=(_, _)=>Close();_friends.TextChanged+=(_, _)=>ShowFirewallState();CancelButton=_close;
    // Settings must be loaded before the refresh, since ShowFirewallState compares the typed list
    // against _settings.FirewallAppliedFor.
    Shown+=async(_, _)=>{ _settings=HostForFriends.LoadSettings(_runtime); _friends.Text=string.Join(", ",_settings.FriendAddresses); await RefreshStateAsync(); };
  }

  /// <summary>
  /// If the config cannot be read, the three action buttons are disabled and nothing else is
  /// redrawn.
  /// </summary>
  private async Task RefreshStateAsync()
  { try{_current=HostForFriends.Read(_runtime);}catch(Exception exception){SetStatus("Could not read serverconfig.xml: "+exception.Message,DaocTheme.Danger);_toggle.Enabled=_internetToggle.Enabled=_firewallButton.Enabled=false;return;}
    _state.Text=_current.Hosting?"Hosting is ON: friends can join while your server runs.":"Hosting is OFF: only this PC can join your server.";
    _state.ForeColor=_current.Hosting?DaocTheme.Success:DaocTheme.GoldLight;_toggle.Text=_current.Hosting?"TURN OFF":"TURN ON";
    var tailscale=HostForFriends.TailscaleAddresses();
    _address.Text=tailscale.Count>0?$"Tailscale friends join at  {string.Join("  or  ",tailscale)}   (login port {_current.LoginPort})":"Tailscale is not running on this PC. Friends in your house can use this PC's home-network address, others the internet mode below.";
    _address.ForeColor=tailscale.Count>0?DaocTheme.Text:DaocTheme.Muted;
    // Internet mode can only be switched while hosting is on, and the friend list is editable only
    // in internet mode.
    _internetToggle.Enabled=_current.Hosting;_internetToggle.Text=_current.Internet?"INTERNET: TURN OFF":"INTERNET: TURN ON";
    _internetState.Text=_current.Internet?"Internet (no Tailscale) is ON: your router lets in the friends listed below.":"Internet (no Tailscale) is OFF.";
    _internetState.ForeColor=_current.Internet?DaocTheme.Success:DaocTheme.GoldLight;_friends.Enabled=_current.Internet;
    _router.Text=_current.Internet?"Asking your router…":"Turn hosting on, then INTERNET to open your router (UPnP) for friends who don't use Tailscale.";
    _router.ForeColor=DaocTheme.Parchment;_routerCheck=null;UpdateCopyButton();
    // The await gives up the UI thread, so the form may have been closed by the time netsh
    // answers. That is why IsDisposed is checked before touching controls.
    _rulesPresent=await RulesPresentAsync();
    if(IsDisposed)return;
    ShowFirewallState();
    // The router check runs on a worker thread against a snapshot of _current, so the form stays
    // responsive while UPnP is queried.
    if(_current.Internet)
    { var asked=_current;var check=await Task.Run(()=>HostForFriends.CheckRouter(asked));
      // A newer refresh (internet mode toggled meanwhile) has replaced _current; its own check decides.
      if(IsDisposed||!ReferenceEquals(asked,_current))return;
      _routerCheck=check;_router.Text=check.Message;_router.ForeColor=check.Usable?DaocTheme.Success:DaocTheme.Danger;UpdateCopyButton();
    }
  }
  /// <summary>
  /// Builds the firewall message from the typed list and the last netsh result. Outside internet
  /// mode the expected friend list is empty, so the rules count as matching only when they were
  /// last applied for no friends.
  /// </summary>
  private void ShowFirewallState()
  { bool valid=HostForFriends.TryParseFriendAddresses(_friends.Text,out var friends,out var oddAddress);
    var forInternet=_current.Internet?friends:new List<string>();
    // The comparison ignores order. For example, typing "b, a" matches rules applied for [a, b].
    bool matches=_rulesPresent&&forInternet.Order().SequenceEqual(_settings.FirewallAppliedFor.Order());
    // An unparsable list blocks the firewall button only in internet mode; otherwise the list is
    // ignored.
    if(!valid&&_current.Internet){_firewall.Text=oddAddress;_firewall.ForeColor=DaocTheme.Danger;_firewallButton.Enabled=false;return;}
    _firewallButton.Enabled=true;
    if(!_rulesPresent){_firewall.Text=$"Firewall: no rules yet. Friends cannot connect until you add them (TCP {_current.LoginPort}, UDP {_current.UdpPort}).";_firewall.ForeColor=DaocTheme.Parchment;_firewallButton.Text="ADD FIREWALL RULES";}
    else if(!matches){_firewall.Text="Firewall: the rules don't match the friends listed. Press UPDATE FIREWALL RULES.";_firewall.ForeColor=DaocTheme.Danger;_firewallButton.Text="UPDATE FIREWALL RULES";}
    else
    { string from=forInternet.Count==0?"Tailscale and home network only":"Tailscale, home network and "+string.Join(", ",forInternet);
      _firewall.Text=$"Firewall: rules in place (TCP {_current.LoginPort}, UDP {_current.UdpPort}; {from}).";
      _firewall.ForeColor=DaocTheme.Success;_firewallButton.Text="REMOVE FIREWALL RULES";
    }
    // This runs after the three cases above, so its gold colour replaces their colour whenever
    // internet mode is on with an empty list.
    if(_current.Internet&&friends.Count==0){_firewall.Text+=" Add a friend's internet address so they can get in.";_firewall.ForeColor=DaocTheme.GoldLight;}
  }
  /// <summary>
  /// The direction is taken from _current as last read. The refresh at the end replaces _current
  /// afterwards.
  /// </summary>
  private void Toggle()
  { try{if(_current.Hosting)HostForFriends.Disable(_runtime);else HostForFriends.Enable(_runtime);}
    catch(Exception exception){SetStatus("Could not change serverconfig.xml: "+exception.Message,DaocTheme.Danger);return;}
    // _current has not been refreshed yet, so it still holds the state from before the change.
    bool turnedOn=!_current.Hosting;
    SetStatus((turnedOn?"Hosting turned on. The previous settings are saved as server\\config\\serverconfig.before-host-for-friends.xml.":"Hosting turned off: the server listens on this PC only again.")+RestartNote(),DaocTheme.Success);
    _ = RefreshStateAsync();
  }
  private void ToggleInternet()
  { try{if(_current.Internet)HostForFriends.DisableInternet(_runtime);else HostForFriends.EnableInternet(_runtime);}
    catch(Exception exception){SetStatus("Could not change serverconfig.xml: "+exception.Message,DaocTheme.Danger);return;}
    // _current.Internet is still the old value here, so true means internet mode was just turned
    // off.
    SetStatus((_current.Internet?"Internet mode turned off: the server no longer opens your router.":"Internet mode turned on: the server opens your router while it runs and closes it when it stops. List your friends' internet addresses and update the firewall rules.")+RestartNote(),DaocTheme.Success);
    _ = RefreshStateAsync();
  }
  private string RestartNote() => _serverRunning() ? " Stop and start the server for it to take effect." : string.Empty;
  /// <summary>
  /// The button has two modes. If the rules exist and match the wanted list, it removes them;
  /// otherwise it writes rules for the wanted list. A script is written into the runtime folder and
  /// run through cmd with the runas verb, which requires UseShellExecute and triggers the Windows
  /// elevation prompt.
  /// </summary>
  private async Task ChangeFirewallAsync()
  { if(!HostForFriends.TryParseFriendAddresses(_friends.Text,out var friends,out var error)){SetStatus(error,DaocTheme.Danger);return;}
    var wanted=_current.Internet?friends:new List<string>();
    bool remove=_rulesPresent&&wanted.Order().SequenceEqual(_settings.FirewallAppliedFor.Order());
    string script=Path.Combine(_runtime,"host-for-friends-firewall.cmd");
    try
    { File.WriteAllText(script,HostForFriends.FirewallScript(_runtime,_current,!remove,wanted));
      var start=new ProcessStartInfo("cmd.exe"){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
      start.ArgumentList.Add("/c");start.ArgumentList.Add(script);
      using var process=Process.Start(start);
      if(process is not null)await process.WaitForExitAsync();
    }
    catch(System.ComponentModel.Win32Exception exception) when(exception.NativeErrorCode==1223)
    { SetStatus("Windows permission was declined; the firewall was not changed.",DaocTheme.Danger);return;}
    catch(Exception exception){SetStatus("Could not change the firewall: "+exception.Message,DaocTheme.Danger);return;}
    // The script's exit is not trusted. netsh is asked again, and the settings are saved only if
    // the rules are now present after adding, or absent after removing.
    if(await RulesPresentAsync()==!remove)
    { _settings.FriendAddresses=friends;_settings.FirewallAppliedFor=remove?new():wanted;
      bool saved=true;
      try{HostForFriends.SaveSettings(_runtime,_settings);}
      catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){saved=false;SetStatus("The firewall changed, but the friend list could not be saved: "+exception.Message,DaocTheme.Danger);}
      if(saved)SetStatus(remove?"Firewall rules removed.":"Firewall rules saved.",DaocTheme.Success);
    }
    else SetStatus("The firewall did not change. You can run "+script+" as administrator yourself.",DaocTheme.Danger);
    await RefreshStateAsync();
  }
  /// <summary>
  /// Both the TCP and the UDP rule must exist for a true result. A nonzero netsh exit, a process
  /// that fails to start, or a launch error all count as absent.
  /// </summary>
  private async Task<bool> RulesPresentAsync()
  { try
    { foreach(string protocol in new[]{"TCP","UDP"})
      { using var process=Process.Start(new ProcessStartInfo("netsh"){ArgumentList={"advfirewall","firewall","show","rule","name="+HostForFriends.FirewallRuleName(_current,protocol)},UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true});
        if(process is null)return false;
        // The redirected output is read to the end before waiting, so the pipe cannot fill and
        // stall netsh.
        await process.StandardOutput.ReadToEndAsync();await process.WaitForExitAsync();
        if(process.ExitCode!=0)return false;
      }
      return true;
    }
    catch(Exception exception) when(exception is System.ComponentModel.Win32Exception or InvalidOperationException){return false;}
  }
  /// <summary>
  /// A usable router answer with an internet address wins in internet mode. Otherwise the first
  /// Tailscale address is used, or null when Tailscale has none.
  /// </summary>
  private IPAddress? AddressToShare()
  { if(_current.Internet){var check=_routerCheck;if(check is { Usable: true }&&check.InternetAddress is {} address)return address;}
    var tailscale=HostForFriends.TailscaleAddresses();
    return tailscale.Count==0?null:tailscale[0];
  }
  /// <summary>
  /// This is called before and after the router check, so the copy button becomes enabled once the
  /// router supplies an address.
  /// </summary>
  private void UpdateCopyButton()=>_copy.Enabled=AddressToShare()is not null;
  private void CopyAddress()
  { var address=AddressToShare();if(address is null)return;
    Clipboard.SetText(address.ToString());SetStatus($"Copied {address}. Send it to your friend for JOIN FRIEND.",DaocTheme.Success);
  }
  private void SetStatus(string text,Color color){_status.Text=text;_status.ForeColor=color;}
  private static Label Line(float size,FontStyle style,Color color)=>new(){AutoSize=false,Dock=DockStyle.Fill,ForeColor=color,Font=new("Georgia",size,style),TextAlign=ContentAlignment.MiddleLeft};
  private static Label Note(string text,bool bold=false)=>new(){Text=text,Dock=DockStyle.Fill,ForeColor=DaocTheme.Parchment,Font=new("Georgia",8.5f,bold?FontStyle.Bold:FontStyle.Regular),TextAlign=ContentAlignment.MiddleLeft};
  private static Button Action(string text,Color accent)=>new RuneButton{Text=text,Width=210,Height=34,Accent=accent,Margin=new(4)};
  private static FlowLayoutPanel Buttons()=>new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,BackColor=Color.Transparent};
}
