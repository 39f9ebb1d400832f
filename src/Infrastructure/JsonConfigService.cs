/*
 * Persists launcher settings as indented JSON in a TelneBex folder under the user's application
 * data. The constructor loads the file once into an AppConfig object. Every property setter
 * changes that object and immediately rewrites the whole file through TryWrite, which writes to a
 * .tmp file first. A missing file yields defaults that are written to disk, while an unreadable or
 * null file is first moved aside to config.json.bad. File errors are logged and never thrown to
 * callers.
 */
using System;
using System.IO;
using System.Text.Json;
using TelneBex.Application.Abstractions;

namespace TelneBex.Infrastructure
{
	public sealed class JsonConfigService : IConfigService
	{
		private readonly IAppLogger _logger;

		private sealed class AppConfig
		{
			public string GameInstallPath { get; set; } = "";
			public string MirrorMode { get; set; } = "Auto";
			public string Language { get; set; } = "";
			public bool SystemCheckEnabled { get; set; } = true;
		}

		private AppConfig _config;

		public JsonConfigService(IAppLogger logger)
		{
			_logger = logger;
			_config = Load();
		}

		public string GameInstallPath { get => _config.GameInstallPath; set { _config.GameInstallPath = value; Save(); } }
		/// <summary>
		/// An empty or null stored mirror mode reads back as "Auto", so the getter can differ from
		/// the value that was saved.
		/// </summary>
		public string MirrorMode { get => string.IsNullOrEmpty(_config.MirrorMode) ? "Auto" : _config.MirrorMode; set { _config.MirrorMode = value; Save(); } }
		public string Language { get => _config.Language ?? ""; set { _config.Language = value; Save(); } }
		public bool SystemCheckEnabled { get => _config.SystemCheckEnabled; set { _config.SystemCheckEnabled = value; Save(); } }

		private static readonly string CONFIG_DIR = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"TelneBex");
		private static readonly string CONFIG_PATH = Path.Combine(CONFIG_DIR, "config.json");
		private static readonly string CONFIG_BAD_PATH = CONFIG_PATH + ".bad";

		private AppConfig Load()
		{
			try
			{
				if (!Directory.Exists(CONFIG_DIR))
					Directory.CreateDirectory(CONFIG_DIR);

				if (!File.Exists(CONFIG_PATH))
				{
					// Первый запуск: файла ещё нет — создаём с дефолтами, без предупреждения и без бэкапа.
					var fresh = new AppConfig();
					TryWrite(fresh);
					return fresh;
				}

				var text = File.ReadAllText(CONFIG_PATH);
				// The text "null" deserializes to null and falls through to quarantine, while
				// malformed JSON throws and is caught below. Properties absent from the file keep
				// their initializer defaults.
				var restored = JsonSerializer.Deserialize<AppConfig>(text);
				if (restored != null)
					return restored;

				// Распарсилось в null — это уже порча файла: пишем в лог и тоже уносим его в .bad.
				_logger.Log("Config", "config.json пустой/null — беру значения по умолчанию");
			}
			catch (Exception ex)
			{
				_logger.LogException("Config.Load", ex);
			}

			QuarantineBadConfig();
			var config = new AppConfig();
			TryWrite(config);
			return config;
		}

		// Негодный config.json не переписываем вслепую — уезжает в .bad, файл — пользовательский.
		private void QuarantineBadConfig()
		{
			try
			{
				if (!File.Exists(CONFIG_PATH)) return;
				// File.Move without overwrite fails when the target exists, so an older .bad copy
				// is removed first.
				if (File.Exists(CONFIG_BAD_PATH))
					File.Delete(CONFIG_BAD_PATH);
				File.Move(CONFIG_PATH, CONFIG_BAD_PATH);
				_logger.Log("Config", "негодный config.json перемещён в " + CONFIG_BAD_PATH);
			}
			catch (Exception ex)
			{
				_logger.LogException("Config.Quarantine", ex);
			}
		}

		private void Save()
		{
			if (_config == null)
				_config = new AppConfig();
			TryWrite(_config);
		}

		private void TryWrite(AppConfig config)
		{
			try
			{
				if (!Directory.Exists(CONFIG_DIR))
					Directory.CreateDirectory(CONFIG_DIR);

				var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
				string tmpPath = CONFIG_PATH + ".tmp";
				File.WriteAllText(tmpPath, json);
				// File.Replace needs an existing destination, so the very first write moves the
				// temp file into place instead.
				if (File.Exists(CONFIG_PATH))
					File.Replace(tmpPath, CONFIG_PATH, null);
				else
					File.Move(tmpPath, CONFIG_PATH);
			}
			catch (Exception ex)
			{
				_logger.LogException("Config.Save", ex);
			}
		}
	}
}
