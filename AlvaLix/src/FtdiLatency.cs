using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AlvaLix
{
  /// <summary>
  /// Provides read/write access to the FTDI device latency timer stored in the registry.
  /// Writing requires elevated privileges (UAC prompt).
  /// </summary>
  public static class FtdiLatency
  {
    private const string FTDIBUS_KEY = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS";
    private const string TOOL_NAME = "FtdiLatencyTool.exe";
    private const string SUPPRESS_FILE = "SuppressedFtdiPorts.txt";

    private static string SuppressFilePath
    {
      get
      {
        string appFolder = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          "AlvaLix");
        return Path.Combine(appFolder, SUPPRESS_FILE);
      }
    }

    /// <summary>
    /// Reads the current latency timer for the FTDI device matching the given COM port.
    /// Returns the latency in milliseconds, or -1 if it could not be determined.
    /// </summary>
    public static int GetLatencyTimer(string comPortName)
    {
      try
      {
        using (var ftdiKey = Registry.LocalMachine.OpenSubKey(FTDIBUS_KEY))
        {
          if (ftdiKey == null)
            return -1;

          foreach (string deviceName in ftdiKey.GetSubKeyNames())
          {
            string paramPath = deviceName + @"\0000\Device Parameters";
            using (var paramKey = ftdiKey.OpenSubKey(paramPath))
            {
              if (paramKey == null)
                continue;

              object portNameVal = paramKey.GetValue("PortName");
              if (string.Equals(portNameVal as string, comPortName, StringComparison.OrdinalIgnoreCase))
              {
                object latencyVal = paramKey.GetValue("LatencyTimer");
                if (latencyVal is int latency)
                  return latency;
                return -1;
              }
            }
          }
        }
      }
      catch (Exception) { }

      return -1;
    }

    /// <summary>
    /// Returns true if the device's latency timer is above the threshold
    /// and the user has not suppressed prompts for this port.
    /// </summary>
    public static bool ShouldPrompt(string comPortName, byte latencyMs = 1)
    {
      int current = GetLatencyTimer(comPortName);

      // -1 means we couldn't read it; don't prompt
      // <= threshold means it's already fine
      if (current <= latencyMs || current == -1)
        return false;

      return !IsPortSuppressed(comPortName);
    }

    /// <summary>
    /// Shows a dialog asking the user whether to set the latency timer, and
    /// launches the elevated helper if accepted. If the user checks "don't
    /// ask again" the port is added to the suppression list.
    /// Returns true if the latency timer was changed, or false otherwise.
    /// </summary>
    public static bool PromptAndSetLatencyTimer(string comPortName, byte latencyMs = 1, bool bypassSuppression = false)
    {
      int current = GetLatencyTimer(comPortName);
      if (current <= latencyMs || current == -1)
        return false;

      if (!bypassSuppression && IsPortSuppressed(comPortName))
        return false;

      bool userAccepted = false;

      Application.Current.Dispatcher.Invoke(() =>
      {
        var textBlock = new TextBlock
        {
          Text = "Your USB serial adapter has a latency setting that slows down file transfers. Would you like to optimize it?\n\n" +
                 "Windows will ask for permission to update the setting. This only needs to be done once per adapter.",
          TextWrapping = TextWrapping.Wrap,
          FontSize = 13
        };

        var noAskAgainCheckbox = new CheckBox
        {
          Content = "Don't ask again for this port",
          Margin = new Thickness(0, 16, 0, 0),
          Visibility = bypassSuppression ? Visibility.Collapsed : Visibility.Visible
        };

        var panel = new StackPanel();
        panel.Children.Add(textBlock);
        panel.Children.Add(noAskAgainCheckbox);

        var buttons = new[]
        {
          new SqDialogButton("No", SqDialogResult.No, isDefault: false, isCancel: true),
          new SqDialogButton("Yes", SqDialogResult.Yes, isDefault: true),
        };

        var dialog = SqDialog.ShowCustom("Optimize Serial Port", panel, SqDialogIcon.Question, buttons);
        var result = dialog?.Result ?? SqDialogResult.No;

        if (noAskAgainCheckbox.IsChecked == true)
          AddSuppressedPort(comPortName);

        userAccepted = (result == SqDialogResult.Yes);
      });

      if (!userAccepted)
        return false;

      return SetLatencyTimerElevated(comPortName, latencyMs);
    }

    /// <summary>
    /// Launches the elevated helper tool to write the latency timer value.
    /// This will trigger a UAC prompt. Returns true if the tool succeeded.
    /// </summary>
    public static bool SetLatencyTimerElevated(string comPortName, byte latencyMs)
    {
      try
      {
        string toolPath = Path.Combine(
          AppDomain.CurrentDomain.BaseDirectory,
          TOOL_NAME);

        if (!File.Exists(toolPath))
          return false;

        var startInfo = new ProcessStartInfo
        {
          FileName = toolPath,
          Arguments = $"{comPortName} {latencyMs}",
          Verb = "runas",
          UseShellExecute = true,
          WindowStyle = ProcessWindowStyle.Hidden
        };

        using (var process = Process.Start(startInfo))
        {
          process.WaitForExit(5000);
          return process.ExitCode == 0;
        }
      }
      catch (System.ComponentModel.Win32Exception)
      {
        // User declined UAC prompt
        return false;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Deletes the suppression file, resetting all ports to prompt again.
    /// </summary>
    public static void ResetPromptSuppression()
    {
      try
      {
        if (File.Exists(SuppressFilePath))
          File.Delete(SuppressFilePath);
      }
      catch
      {
        // Best effort
      }
    }

    private static bool IsPortSuppressed(string comPortName)
    {
      try
      {
        if (!File.Exists(SuppressFilePath))
          return false;

        string[] lines = File.ReadAllLines(SuppressFilePath);
        return lines.Any(line => string.Equals(line.Trim(), comPortName, StringComparison.OrdinalIgnoreCase));
      }
      catch
      {
        return false;
      }
    }

    private static void AddSuppressedPort(string comPortName)
    {
      try
      {
        string dir = Path.GetDirectoryName(SuppressFilePath);
        if (!Directory.Exists(dir))
          Directory.CreateDirectory(dir);

        var existing = new List<string>();
        if (File.Exists(SuppressFilePath))
          existing.AddRange(File.ReadAllLines(SuppressFilePath));

        if (!existing.Any(line => string.Equals(line.Trim(), comPortName, StringComparison.OrdinalIgnoreCase)))
        {
          existing.Add(comPortName);
          File.WriteAllLines(SuppressFilePath, existing);
        }
      }
      catch (Exception) { }
    }
  }
}
