using System;

using Sitecore.Shell.Framework.Commands;
using Sitecore;

namespace Sitecore.ChangesTracker.Commands
{
  /// <summary>
  /// Ribbon placeholder with no action: Execute does nothing and GetClick returns an empty string,
  /// so clicking it sends nothing.
  /// </summary>
  [System.Serializable]
  public class dbVersions : Sitecore.Shell.Framework.Commands.Command
  {
    /// <summary>
    /// Executes the command in the specified context using provided parameters.
    /// </summary>
    /// <param name="context">The context.</param>
    public override void Execute(CommandContext context)
    {
    }

    /// <summary>
    /// Gets the click.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="click">The click.</param>
    /// <returns>The click.</returns>
    public override string GetClick(CommandContext context, string click)
    {
      return string.Empty;
    }
  }
}
