/*
 * Declares checking for and applying a launcher update, both cancellable and optionally reporting
 * progress as a double.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnerex.Library;

public interface ILauncherUpdater
{
    Task<bool> CheckForUpdatesAsync(CancellationToken cancellationToken, IProgress<double> progress = null);
    
    Task PerformUpdateAsync(CancellationToken cancellationToken, IProgress<double> progress = null);
}
