/*
 * Reports whether the API answers a ping and, when it does, starts the launcher update check.
 */
using TelneBex.Application.Abstractions;
using System;
using System.Threading.Tasks;

namespace TelneBex.Infrastructure
{
	public sealed class LauncherService : ILauncherService
	{
		private readonly IApiClient _api;
		private readonly ILauncherUpdater _updater;
		private readonly IAppLogger _logger;

		public LauncherService(IApiClient api, ILauncherUpdater updater, IAppLogger logger)
		{
			_api = api;
			_updater = updater;
			_logger = logger;
		}

		public async Task<bool> Load()
		{
			bool apiAvailable = false;

			try
			{
				apiAvailable = await _api.Ping();
			}
			catch (Exception ex)
			{
				_logger.LogException("Launcher.Load.Ping", ex);
			}

			if (!apiAvailable)
			{
				return false;
			}

			// The returned task is not awaited, so Load returns true without waiting for the
			// update check to finish.
			_updater.CheckUpdateAsync();

			return true;
		}
	}
}
