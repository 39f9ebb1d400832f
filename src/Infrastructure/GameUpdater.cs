using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TelneBex.Application.Abstractions;
using TelneBex.Domain;

namespace TelneBex.Infrastructure
{
	/// <summary>
	/// Two entry paths share one sync routine: a full archive install, and a repair or update that
	/// compares local files with the server manifest and fetches only what differs.
	/// </summary>
	public sealed class GameUpdater : IGameUpdater
	{
		private const int MaxAttempts = 3;
		private const int MAX_FAILED_FILES_IN_ROW = 10;

		private readonly IApiClient _api;
		private readonly IDialogService _dialogs;
		private readonly ILocalizationService _loc;
		private readonly IAppLogger _logger;
		private readonly IConfigService _config;

		// Одна строка про докачку за весь сеанс. Если сервер не держит диапазоны — мы всё равно работаем,
		// просто каждый сбой заново качает с нуля; лишние строки в логе не нужны.
		private bool _resumeLogged;

		// Чем закончилось последнее отдельное скачивание — чтобы точный диагноз дошёл до диалога
		// «смена зеркала» без изменения контракта IGameUpdater.
		private Exception _lastDownloadError;

		public GameUpdater(IApiClient api, IDialogService dialogs, ILocalizationService loc, IAppLogger logger,
			IConfigService config)
		{
			_api = api;
			_dialogs = dialogs;
			_loc = loc;
			_logger = logger;
			_config = config;
		}

		// Каждая попытка пишется в лог: даже если следующая попытка прошла, по логу видно, что первая
		// упала и почему (в файл уходит полный текст исключения).
		private void LogAttemptFailure(string what, int attempt, Exception ex)
		{
			// {ex} expands to the exception's ToString, so the log gets the type, message and
			// stack trace, not just the message.
			_logger.Log("DOWNLOAD", $"FAIL {what} (попытка {attempt}/{MaxAttempts}, зеркало {MirrorName(_api.UseAlt)}): {ex}");
		}

		// Имя зеркала для лога и диалогов.
		private static string MirrorName(bool useAlt)
		{
			return useAlt ? "Edge" : "R2";
		}

		// Подозрение на проблему зеркала: предложить переключиться на другое; игрок может отказаться,
		// тогда просто выходим.
		private async Task OfferMirrorSwitchAsync(Exception cause)
		{
			string current = MirrorName(_api.UseAlt);
			string other = MirrorName(!_api.UseAlt);
			_logger.Log("DOWNLOAD", "Сбой похож на проблему зеркала " + current + " — предлагаю переключиться на " + other);

			if (!_dialogs.Confirm(_loc.Get("DlgMirrorSwitchTitle"),
				string.Format(_loc.Get("DlgMirrorSwitchMsg"), current, other, cause.Message)))
			{
				_logger.Log("DOWNLOAD", "Игрок отказался менять зеркало");
				return;
			}

			string target = _api.UseAlt ? "R2" : "Alt";

			_config.MirrorMode = target;
			await _api.ApplyMirrorAsync(target);
			_dialogs.Info(_loc.Get("DlgMirrorSwitchTitle"),
				string.Format(_loc.Get("DlgMirrorSwitched"), other));
		}

		public async Task<bool> VerifyAndRepairAsync(string extractPath, IProgress<OperationProgress> progress = null)
		{
			if (!Directory.Exists(extractPath)) return false;
			progress?.Report(new OperationProgress(0, "Сканирование файлов..."));
			string[] localManifest = await GenerateManifestAsync(extractPath, progress);
			return await BringToManifestAsync(ParseManifest(localManifest), extractPath, "Восстановление", progress);
		}

		/// <summary>
		/// A rate-limit stop is turned into a dialog and a false result, so callers never see a
		/// RateLimitedException.
		/// </summary>
		private async Task<bool> BringToManifestAsync(Dictionary<string, string> localDict, string extractPath,
			string opLabel, IProgress<OperationProgress> progress)
		{
			try
			{
				return await BringToManifestCoreAsync(localDict, extractPath, opLabel, progress);
			}
			catch (RateLimitedException ex)
			{
				// Сервер просит паузу, а операция уже потратила бюджет перебора — не молчим и не валим в отказ,
				// а объясняем игроку, что нужно подождать и повторить.
				_logger.Log("DOWNLOAD", "Операция прервана лимитом запросов: " + ex.Message);
				_dialogs.Info(_loc.Get("DlgServerBusyTitle"), _loc.Get("DlgServerBusyMsg"));
				return false;
			}
		}

		private async Task<bool> BringToManifestCoreAsync(Dictionary<string, string> localDict, string extractPath,
			string opLabel, IProgress<OperationProgress> progress)
		{
			Dictionary<string, string> serverDict;

			try
			{
				serverDict = await GetServerManifestAsync(_api);
			}
			catch (Exception ex) when (MirrorFailure.Looks(ex))
			{
				// Манифест — первый и самый частый случай, когда зеркало «лежит»: без него всё остальное
				// бессмысленно, поэтому сбой здесь тоже предлагает переключение.
				await OfferMirrorSwitchAsync(ex);
				return false;
			}

			// Keys are copied with ToList because entries are removed from serverDict inside the
			// loop.
			foreach (var key in serverDict.Keys.ToList())
			{
				// A key such as ..\x escapes the game folder after Combine, so it is dropped
				// before it can be deleted, compared or written.
				if (!IsInsideFolder(extractPath, Path.Combine(extractPath, key)))
				{
					_logger.Log("DOWNLOAD", "Пропущена запись манифеста вне папки игры: " + key);
					serverDict.Remove(key);
				}
			}

			// Nothing is deleted when the manifest is empty after filtering.
			if (serverDict.Count == 0) return false;
			// If the folder already has files but none of their keys appear on the server, the run
			// stops before deleting anything. An empty local list skips this check.
			if (localDict.Count > 0 && !localDict.Keys.Any(serverDict.ContainsKey)) return false;

			DeleteStaleFiles(localDict, serverDict, extractPath);
			// убираем пустые папки, оставшиеся после удаления устаревших файлов, чтобы они не копились
			RemoveEmptyDirectories(extractPath);

			// A file is fetched unless it exists and its local hash equals the manifest hash
			// exactly. The keys match ordinally, so a path differing only in case counts as stale
			// and missing.
			List<KeyValuePair<string, string>> filesToDownload = serverDict
				.Where(kvp =>
				{
					var localFilePath = Path.Combine(extractPath, kvp.Key);
					return !(localDict.TryGetValue(kvp.Key, out var hash) &&
					         File.Exists(localFilePath) &&
					         hash == kvp.Value);
				})
				.ToList();

			if (filesToDownload.Count == 0)
			{
				progress?.Report(new OperationProgress(100, opLabel + " завершено"));
				return true;
			}

			// Version.json перетягиваем только в самом конце: это маркер версии, и он должен стать новым
			// только после того, как все остальные файлы уже на месте.
			var versionFiles = filesToDownload
				.Where(f => f.Key.Equals("Version.json", StringComparison.OrdinalIgnoreCase))
				.ToList();
			var regularFiles = filesToDownload
				.Where(f => !f.Key.Equals("Version.json", StringComparison.OrdinalIgnoreCase))
				.ToList();

			// The tracker total includes Version.json, so its share of progress is counted even
			// when it is fetched last or skipped.
			var tracker = new ProgressTracker(progress, filesToDownload.Count, opLabel);
			// One budget covers both download rounds, so 429 waits add up across the whole
			// operation.
			var rateBudget = new RateLimitBudget(RateLimit.OPERATION_BUDGET);

			var entries = regularFiles.Select(kvp => (
				rel: kvp.Key,
				local: Path.Combine(extractPath, kvp.Key),
				hash: kvp.Value
			)).ToList();

			// The list holds only files that used up every attempt. Files left after the in-a-row
			// stop are neither downloaded nor listed.
			var failed = await DownloadFilesWithRetryAsync(entries, tracker, rateBudget);

			// Version.json докачиваем только если все обычные файлы скачались чисто: иначе маркер наврал бы,
			// что версия свежая, при недокачанных файлах.
			if (failed.Count == 0 && versionFiles.Count > 0)
			{
				var versionEntries = versionFiles.Select(kvp => (
					rel: kvp.Key,
					local: Path.Combine(extractPath, kvp.Key),
					hash: kvp.Value
				)).ToList();

				failed.AddRange(await DownloadFilesWithRetryAsync(versionEntries, tracker, rateBudget));
			}

			if (failed.Count > 0)
			{
				// Если последний сбой похож на проблему зеркала — предлагаем сменить зеркало, иначе
				// показываем список недокачанных файлов.
				if (MirrorFailure.Looks(_lastDownloadError))
				{
					await OfferMirrorSwitchAsync(_lastDownloadError);
				}
				else
				{
					ShowFailed(failed);
				}
				return false;
			}

			progress?.Report(new OperationProgress(100, opLabel + " завершено"));
			return true;
		}

		// Первый вход/смена папки: качается готовый zip целиком и раскатывается в папку игры.
		public async Task DownloadAndInstallAsync(string extractPath, string gameName, IProgress<OperationProgress> progress = null)
		{
			string tempZipPath = Path.Combine(Path.GetTempPath(), gameName + ".zip");
			string partPath = tempZipPath + ".part";

			// URL строим через UrlBuild с текущим выбором зеркала.
			string builtUrl = _api.UrlBuild($"files/GetGame?alt={_api.UseAlt}", null);

			try
			{
				// On failure the .part is not deleted here, so a later call can continue from its
				// length.
				await DownloadToFileWithRetryAsync(builtUrl, partPath, progress, "Загрузка");
			}
			catch (Exception ex) when (MirrorFailure.Looks(ex))
			{
				// Сначала предлагаем смену зеркала; затем ранний выход до перекладки файлов игры.
				await OfferMirrorSwitchAsync(ex);
				// The wrapper tells the caller the mirror dialog has already been shown.
				throw new MirrorFailureReportedException(ex);
			}

			// The zip name appears only after a complete download, so a half-downloaded file is
			// never opened as an archive.
			File.Move(partPath, tempZipPath, overwrite: true);

			progress?.Report(new OperationProgress(100, "Установка..."));

			string gamePath = Path.Combine(extractPath, gameName);
			string backupPath = gamePath + ".bak";

			// Directory.Move fails when the target exists, so an old backup is removed first.
			if (Directory.Exists(backupPath))
				Directory.Delete(backupPath, true);
			if (Directory.Exists(gamePath))
				Directory.Move(gamePath, backupPath);

			try
			{
				await Task.Run(() =>
				{
					using (var archive = ZipFile.OpenRead(tempZipPath))
					{
						int total = archive.Entries.Count;
						int processed = 0;

						foreach (var entry in archive.Entries)
						{
							string fullPath = Path.Combine(extractPath, entry.FullName);
							// Checked for every entry before extracting, so an entry like ..\x
							// aborts the install and triggers the rollback below.
							if (!IsInsideFolder(extractPath, fullPath))
								throw new IOException("Запись архива указывает за пределы папки установки: " + entry.FullName);
							// An empty Name means the entry is a folder, which counts toward total
							// but not processed. For example, 2 folders and 8 files end at 80%.
							if (string.IsNullOrEmpty(entry.Name))
								Directory.CreateDirectory(fullPath);
							else
							{
								Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
								entry.ExtractToFile(fullPath, overwrite: true);
								processed++;
								progress?.Report(new OperationProgress(
									total == 0 ? 100 : (processed * 100 / total),
									"Установка..."));
							}
						}
					}
				});

				if (Directory.Exists(backupPath))
					Directory.Delete(backupPath, true);
			}
			catch
			{
				// The rollback discards the partial new folder and restores the backup. Its own
				// errors are swallowed so the original exception is the one rethrown.
				try
				{
					if (Directory.Exists(gamePath))
						Directory.Delete(gamePath, true);
					if (Directory.Exists(backupPath))
						Directory.Move(backupPath, gamePath);
				}
				catch { }
				throw;
			}
			finally
			{
				if (File.Exists(tempZipPath))
				{
					try { File.Delete(tempZipPath); }
					catch { }
				}
			}
		}

		public async Task<bool> UpdateAsync(string[] localManifest, string extractPath, IProgress<OperationProgress> progress = null)
		{
			return await BringToManifestAsync(ParseManifest(localManifest), extractPath, "Обновление", progress);
		}

		/// <summary>
		/// Общий цикл скачивания списка файлов: до MaxAttempts попыток на файл, проверка SHA256 и
		/// атомарная замена. Ответ 429 попытку не расходует — ждём через бюджет rateBudget и пробуем снова.
		/// После MAX_FAILED_FILES_IN_ROW провалов подряд цикл прекращается.
		/// </summary>
		private async Task<List<string>> DownloadFilesWithRetryAsync(
			List<(string rel, string local, string hash)> files, ProgressTracker tracker, RateLimitBudget rateBudget)
		{
			var failed = new List<string>();
			int failedInRow = 0;

			for (int i = 0; i < files.Count; i++)
			{
				var (rel, local, hash) = files[i];
				bool ok = false;
				// Delays are 500 ms after attempt 1 and 1000 ms after attempt 2. There is no delay
				// after the last one.
				for (int attempt = 1; attempt <= MaxAttempts; attempt++)
				{
					try
					{
						await DownloadVerifiedFileAsync(rel, local, hash, tracker);
						ok = true;
						break;
					}
					catch (RateLimitedException e)
					{
						// Ждём по бюджету; эта попытка не засчитывается.
						await rateBudget.WaitAsync(e, m => _logger.Log("DOWNLOAD", rel + ": " + m));
						// The loop's ++ brings attempt back to the same number, so a 429 costs a
						// wait from the budget, not an attempt.
						attempt--;
					}
					catch (Exception ex)
					{
						LogAttemptFailure(rel, attempt, ex);
						// Проверка зеркала смотрит самую позднюю ошибку, а не общий список failed: один
						// упавший файл достаточен, чтобы предложить переключение.
						_lastDownloadError = ex;
						// Короткая пауза между попытками, чтобы не долбить сервер на частом сбое (не на 429).
						if (attempt < MaxAttempts)
							await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt));
					}
				}
				// A success resets the in-a-row count. It does not reset the total in failed.
				if (ok)
				{
					tracker.CompleteFile();
					rateBudget.OnSuccess();
					failedInRow = 0;
				}
				else
				{
					failed.Add(rel);
					// Example: with 40 files, a 10th straight failure at i = 14 stops the loop and
					// reports 25 untouched.
					if (++failedInRow >= MAX_FAILED_FILES_IN_ROW)
					{
						_logger.Log("DOWNLOAD", $"{failedInRow} файлов подряд не скачались — прекращаю, не тронуто файлов: {files.Count - i - 1}");
						break;
					}
				}
			}
			return failed;
		}

		/// <summary>
		/// Скачивает URL во временный .part с докачкой и прогрессом: до MaxAttempts попыток,
		/// на 429 — ожидание по бюджету без расхода попытки.
		/// </summary>
		private async Task DownloadToFileWithRetryAsync(string builtUrl, string partPath, IProgress<OperationProgress> progress, string phase)
		{
			// The budget is local, so each call starts with a fresh OPERATION_BUDGET.
			Exception last = null;
			var tracker = new ProgressTracker(progress, 1, phase);
			var rateBudget = new RateLimitBudget(RateLimit.OPERATION_BUDGET);

			for (int attempt = 1; attempt <= MaxAttempts; attempt++)
			{
				try
				{
					await DownloadStreaming.DownloadResumableAsync(_api.ClientBig, builtUrl, partPath,
						(total, have) => tracker.StartFile(total, have),
						r => tracker.Advance(r));

					tracker.CompleteFile();
					return;
				}
				catch (RateLimitedException e)
				{
					// Ждём по бюджету; эта попытка не засчитывается.
					await rateBudget.WaitAsync(e, m => _logger.Log("DOWNLOAD", Path.GetFileName(partPath) + ": " + m));
					attempt--;
				}
				catch (Exception ex)
				{
					last = ex;
					LogAttemptFailure(Path.GetFileName(partPath), attempt, ex);
					if (attempt < MaxAttempts)
						await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt));
				}
			}
			// Reaching here means the final attempt went through the general catch, so last is
			// set.
			throw last!;
		}

		/// <summary>
		/// Throws on any download or hash failure. The old file stays until VerifyAndSwap moves the
		/// verified .tmp over it.
		/// </summary>
		private async Task DownloadVerifiedFileAsync(string relativePath, string localFilePath, string expectedHash, ProgressTracker tracker)
		{
			// Качаем во временный файл, а не сразу в финальный: иначе недокачанный файл выглядит целым.
			// Свопим только после проверки SHA256.
			string tmpPath = localFilePath + ".tmp";

			var args = new List<UrlArgument>
			{
				new UrlArgument("path", relativePath),
				new UrlArgument("alt", _api.UseAlt.ToString().ToLower())
			};
			string builtUrl = _api.UrlBuild("files/GetGame", args);

			string tmpDir = Path.GetDirectoryName(tmpPath);
			if (!string.IsNullOrEmpty(tmpDir) && !Directory.Exists(tmpDir))
				Directory.CreateDirectory(tmpDir);

			// Будет ли запрос докачкой с длины уже лежащего частичного файла, решает DownloadResumableAsync.
			bool resumed = await DownloadStreaming.DownloadResumableAsync(_api.ClientBig, builtUrl, tmpPath,
				(total, have) => tracker.StartFile(total, have),
				r => tracker.Advance(r));
			// Сервер поддерживает докачку — одной строкой, максимум на один файл за сеанс.
			if (resumed && !_resumeLogged)
			{
				_resumeLogged = true;
				_logger.Log("DOWNLOAD", "Докачка поддерживается сервером (206), первый файл: " + relativePath);
			}

			try
			{
				VerifyAndSwap(tmpPath, localFilePath, expectedHash);
			}
			catch
			{
				// Несошедшийся SHA256 → старый файл целым (его мы не тронули) и битый .tmp удаляем.
				DownloadStreaming.TryDelete(tmpPath);
				throw;
			}
		}

		// Часть верификации без сети: SHA256 уже скачанного .tmp против ожидаемого хэша → атомарная замена
		// финального файла. Временный файл при сбое удаляет вызывающий код.
		private static void VerifyAndSwap(string tmpPath, string finalPath, string expectedHash)
		{
			// A null or empty expected hash skips verification and the file is accepted as
			// downloaded.
			if (!string.IsNullOrEmpty(expectedHash))
			{
				string actualHash = ComputeSHA256(tmpPath);
				// The case is ignored because ComputeSHA256 emits lowercase hex while the manifest
				// may use uppercase.
				if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
					throw new IOException("SHA256 не совпал: ожидался " + expectedHash + ", получен " + actualHash);
			}

			string finalDir = Path.GetDirectoryName(finalPath);
			if (!string.IsNullOrEmpty(finalDir) && !Directory.Exists(finalDir))
				Directory.CreateDirectory(finalDir);

			// File.Move с overwrite = атомарный своп готового файла на месте прежнего.
			File.Move(tmpPath, finalPath, overwrite: true);
		}

		internal static async Task<Dictionary<string, string>> GetServerManifestAsync(IApiClient api)
		{
			var args = new List<UrlArgument>
			{
				new UrlArgument("path", "Manifest.txt"),
				new UrlArgument("alt", api.UseAlt.ToString().ToLower())
			};

			byte[] data = await api.GetBytesAsync("files/GetGame", args);
			// Blank lines are dropped here. CRLF splits into \r and \n and yields no empty
			// entries.
			string[] lines = System.Text.Encoding.UTF8.GetString(data)
				.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			return ParseManifest(lines);
		}

		/// <summary>
		/// Splits at the first ':', so "a/b.dll:ff" gives key a\b.dll and value ff. A line with
		/// nothing before or after the colon is skipped, and a duplicate key keeps the last value.
		/// </summary>
		internal static Dictionary<string, string> ParseManifest(string[] lines)
		{
			var dict = new Dictionary<string, string>();
			foreach (var rawLine in lines)
			{
				if (string.IsNullOrWhiteSpace(rawLine)) continue;
				int idx = rawLine.IndexOf(':');
				if (idx > 0 && idx < rawLine.Length - 1)
				{
					string key = rawLine.Substring(0, idx).Replace('/', '\\');
					string val = rawLine.Substring(idx + 1);
					dict[key] = val;
				}
			}
			return dict;
		}

		internal static List<string> ComputeStaleFiles(Dictionary<string, string> localDict, Dictionary<string, string> serverDict)
		{
			// Preserved launcher files are never stale, even when missing from the server list.
			return localDict.Keys
				.Where(key => !serverDict.ContainsKey(key) && !GameFiles.IsPreserved(key))
				.ToList();
		}

		private void DeleteStaleFiles(Dictionary<string, string> localDict, Dictionary<string, string> serverDict, string extractPath)
		{
			var staleFiles = ComputeStaleFiles(localDict, serverDict);
			foreach (var relative in staleFiles)
			{
				string filePath = Path.Combine(extractPath, relative);
				if (File.Exists(filePath))
				{
					try { File.Delete(filePath); }
					catch (Exception ex) { _dialogs.Info(_loc.Get("DlgDeleteErrorTitle"), string.Format(_loc.Get("DlgDeleteFileError"), filePath, ex.Message)); }
				}
			}
		}

		/// <summary>
		/// Удаляет пустые папки внутри корня игры, самые глубокие первыми. Служебные папки лаунчера
		/// (GameFiles.IsPreserved) не трогаем, даже если они оказались пустыми.
		/// </summary>
		internal static void RemoveEmptyDirectories(string root)
		{
			if (!Directory.Exists(root)) return;

			// A child path is always longer than its parent, so sorting by length deletes inner
			// folders before their parents are checked.
			foreach (var directory in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
				         .OrderByDescending(d => d.Length))
			{
				string relative = GetRelativePath(root, directory);
				// GetRelativePath не возвращает завершающий '\' на папках — а служебные префиксы заканчиваются
				// на '\', поэтому дописываем его, чтобы папка сопоставилась с префиксом.
				string asFolder = relative.EndsWith("\\") ? relative : relative + "\\";
				if (GameFiles.IsPreserved(asFolder)) continue;

				try
				{
					if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
						Directory.Delete(directory, false);
				}
				catch
				{
					// Не смогли удалить — не страшно, попадётся при следующей проверке целости.
				}
			}
		}

		public async Task<string[]> GenerateManifestAsync(string gamePath, IProgress<OperationProgress> progress = null)
		{
			if (!Directory.Exists(gamePath)) return Array.Empty<string>();
			var manifests = new List<string>();
			// *.tmp — недокачанные файлы, в манифест не входят.
			var files = Directory.GetFiles(gamePath, "*", SearchOption.AllDirectories);
			int totalFiles = files.Length;
			int processedFiles = 0;
			foreach (var file in files)
			{
				if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) { processedFiles++; continue; }
				string relativePath = GetRelativePath(gamePath, file);
				// Служебные файлы лаунчера — не часть игры, в манифест не входят.
				if (GameFiles.IsPreserved(relativePath)) { processedFiles++; continue; }
				// Hashing runs on the thread pool so large files do not block the calling thread.
				string hash = await Task.Run(() => ComputeSHA256(file));
				manifests.Add(relativePath + ":" + hash);
				processedFiles++;
				// Skipped files still count toward processedFiles, so the percentage reaches 100.
				// For example, 3 of 8 gives 37 through integer division.
				int progressPercentage = totalFiles == 0 ? 100 : processedFiles * 100 / totalFiles;
				progress?.Report(new OperationProgress(progressPercentage, $"Проверка файлов: {progressPercentage}% ({processedFiles}/{totalFiles})"));
			}
			return manifests.ToArray();
		}

		private void ShowFailed(List<string> failed)
		{
			_dialogs.Info(_loc.Get("DlgUpdateErrorTitle"), string.Format(_loc.Get("DlgUpdateFilesFailed"), MaxAttempts, string.Join("\n", failed)));
		}

		private static string ComputeSHA256(string filePath)
		{
			// The result is 64 lowercase hex characters, two per byte of the 32-byte digest.
			using (var stream = File.OpenRead(filePath))
			using (var sha = System.Security.Cryptography.SHA256.Create())
			{
				var hashBytes = sha.ComputeHash(stream);
				var sb = new System.Text.StringBuilder();
				foreach (var b in hashBytes)
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}

		private static string GetRelativePath(string basePath, string fullPath)
		{
			var baseUri = new Uri(AppendDirectorySeparatorChar(Path.GetFullPath(basePath)));
			var fileUri = new Uri(Path.GetFullPath(fullPath));
			// MakeRelativeUri percent-escapes characters such as spaces, and UnescapeDataString
			// turns %20 back into a space.
			return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString().Replace('/', Path.DirectorySeparatorChar));
		}

		private static bool IsInsideFolder(string basePath, string candidatePath)
		{
			// The trailing separator stops C:\Game from matching C:\GameX. The root itself,
			// without a separator, counts as outside.
			string root = AppendDirectorySeparatorChar(Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath));
			string full = Path.GetFullPath(candidatePath);
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		private static string AppendDirectorySeparatorChar(string path)
		{
			return path.EndsWith(Path.DirectorySeparatorChar.ToString())
				? path
				: path + Path.DirectorySeparatorChar;
		}
	}
}
