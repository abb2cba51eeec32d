/*
 * Receives text commands from a named pipe and turns COLOR commands into light-color events for
 * the host. Start replays the last known color, then opens the pipe server and hooks its connect
 * and disconnect events. Those events send analytics and set the panel's Connected flag. Received
 * commands are parsed, and while running a color is stored and raised as LightChanged on the UI
 * thread. Pause and Unload detach the handlers and close the server, and Unload also drops the
 * panel that Load created.
 */
using System;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaveBex.PluginContracts;
using QuaveBex.analytics;
using PluginSmartButton.UI;
using PluginSmartButton.Utils;
using Color = System.Windows.Media.Color;

namespace PluginSmartButton;

public partial class PluginSmartButton : IPlugin
{
  private SmartButtonPanel _panel;
  private PipeServer _pipeServer;

  public PluginSmartButton()
  {
  }

  private bool _running;
  /// <summary>
  /// Starts at black; Start replays it so listeners get the current color again after a pause.
  /// </summary>
  private Color _lastColor = Colors.Black;

  public string Name => "Smart Button";
  public void DeviceConnected()
  {
  }

  public void DeviceDisconnected()
  {
  }

  public void SerialChanged(PluginSerialData serialdata)
  {
  }

  public void SetCustomColor(Color customColor)
  {
  }

  public void MuteButtonStateChanged(bool down)
  {
  }


  public void Start()
  {
    _running = true;
    Application.Current.Dispatcher.Invoke(() => { LightChanged?.Invoke(this, new LightChangeEventArgs(_lastColor)); });
    // A null result leaves the plugin running with no source of commands.
    _pipeServer = PipeServer.Create(@"SmartToAlvonixPipe", OnDataReceived);
    if (_pipeServer == null)
      return;
    _pipeServer.Connected += OnPipeServerConnected;
    _pipeServer.Disconnected += OnPipeServerDisconnected;
  }

  public void Pause()
  {
    // Clearing the flag first makes OnColorSet ignore any color while paused.
    _running = false;
    if (_pipeServer == null)
      return;
    _pipeServer.Connected -= OnPipeServerConnected;
    _pipeServer.Disconnected -= OnPipeServerDisconnected;
    // The closed server stays in the field; the next Start replaces it with a new one.
    _pipeServer.Close();
  }

  public void Unload()
  {
    _panel = null;
    if (_pipeServer == null)
      return;
    _pipeServer.Connected -= OnPipeServerConnected;
    _pipeServer.Disconnected -= OnPipeServerDisconnected;
    _pipeServer.Close();
    _pipeServer = null;
  }

  public bool Load(PluginSettings settings)
  {
    _panel = new SmartButtonPanel();
    return true;
  }

  public FrameworkElement Gui()
  {
    // Null before Load and again after Unload.
    return _panel;
  }

  public event EventHandler LightChanged;
  public event EventHandler PatternPlayed;
  public event EventHandler SpecialCommandExecuted;
  public event EventHandler SettingsChanged;
  public event EventHandler RegisterShortcut;
  
  [GeneratedRegex("^([\\w\\-]+)")]
  private static partial Regex CommandRegex();
  [GeneratedRegex("^COLOR ([0-9]+) ([0-9]+) ([0-9]+)")]
  private static partial Regex ColorCommandRegex();

  private void OnPipeServerConnected(object sender, EventArgs e)
  {
    AnalyticsClient.Instance.FireAndForgetSendEvent("/general/smart-button", "smart-button-app-connected", null);
    if (_panel != null)
      _panel.Connected = true;
  }

  private void OnPipeServerDisconnected(object sender, EventArgs e)
  {
    AnalyticsClient.Instance.FireAndForgetSendEvent("/general/smart-button", "smart-button-app-disconnected", null);
    if (_panel != null)
      _panel.Connected = false;
  }

  private void OnDataReceived(string command)
  {
    // Takes the leading run of word characters and hyphens, so "COLOR 10 20 30" yields "COLOR";
    // the comparison is case-sensitive and other commands are ignored.
    var cmd = CommandRegex().Match(command).Value;
    if (cmd == "COLOR")
    {
      var groups = ColorCommandRegex().Match(command).Groups;

      // Each component must fit a byte (0 to 255); "COLOR 10 20 30" gives red 10, green 20, blue
      // 30.
      OnColorSet(Color.FromRgb(byte.Parse(groups[1].Value), byte.Parse(groups[2].Value), byte.Parse(groups[3].Value)));
    }
  }

  private void OnColorSet(Color color)
  {
    if (!_running) return;
    AnalyticsClient.Instance.FireAndForgetSendEvent("/general/smart-button", "smart-button-color-changed", null);
    // The stored color and the event are both updated on the UI thread, like the replay in Start.
    Application.Current.Dispatcher.Invoke(() =>
    {
      _lastColor = color;
      LightChanged?.Invoke(this, new LightChangeEventArgs(color));
     });
  }
}
