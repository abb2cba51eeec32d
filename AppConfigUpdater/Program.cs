/*
 * Command-line entry point that takes an executable's path as its first argument and checks that
 * the file exists. It then generates encryption settings, stores them in that executable's
 * configuration, and prints any errors to the console.
 */
using System;
using System.IO;
using System.Text;

namespace AppConfigUpdater
{
  public class Program
  {
    private static void Main(string[] args)
    {
      try
      {
        Console.OutputEncoding = Encoding.UTF8;

        if (args.Length < 1)
        {
          Console.WriteLine("No executable file path has been supplied.");
          return;
        }

        var executableFile = args[0];
        if (!File.Exists(executableFile))
        {
          Console.WriteLine("Executable file " + executableFile + " does not exist.");
          return;
        }

        var errorMessage = AppConfigUpdater.SetEncryptionKeys(executableFile);
        // An empty result means every setting was saved or already had a value.
        if (!string.IsNullOrWhiteSpace(errorMessage))
          Console.WriteLine(errorMessage);
      }
      catch (Exception exception)
      {
        Console.WriteLine("An error occurred when setting up encryption keys: " + exception.Message);
      }
    }
  }
}
