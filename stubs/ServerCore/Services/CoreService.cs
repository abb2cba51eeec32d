// Stand-in for the server core: the core service, answering from server properties, property collectors, the event
// log, diagnostics reports and activities kept in memory. No licence is ever accepted.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Server.Notifications;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.DiagnosticsReport;
using Continua.Shared.Messaging;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Server.Services
{
	public class CoreService : ICoreService
	{
		public const string BannerNamespace = "GlobalBanner";

		private static readonly string[] HiddenAppSettings = { "Continua.SymmetricEncryptionKey", "Continua.SymmetricEncryptionVector", "Continua.HashSalt" };

		private readonly Table<PropertyDTO> _properties;
		private readonly Table<PropertyCollectorDTO> _collectors;
		private readonly Table<EventDTO> _events;
		private readonly Table<ReportFileDetails> _reports;
		private readonly ActivityLog _activity;
		private readonly IMessageBroker _broker;

		public CoreService(IDatabaseFactory databaseFactory, IMessageBroker broker)
		{
			var store = databaseFactory.Store;
			_properties = store.Table<PropertyDTO>();
			_collectors = store.Table<PropertyCollectorDTO>();
			_events = store.Table<EventDTO>();
			_reports = store.Table<ReportFileDetails>();
			_activity = new ActivityLog(store);
			_broker = broker;
		}

		#region Server properties

		public PropertyDTO GetServerPropertyByName(string propertyNamespace, string name)
		{
			return FindProperty(propertyNamespace, name);
		}

		public PropertyDTO GetServerProperty(Guid id)
		{
			return ServiceHelpers.Require(_properties.Get(id), "server property", id);
		}

		public IEnumerable<PropertyDTO> GetServerProperties(bool includeHidden)
		{
			return _properties.All().Where(p => includeHidden || p.Namespace != BannerNamespace).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>
		/// The app settings of the server's configuration file, but for the encryption keys; the hash changes when they change.
		/// </summary>
		public IEnumerable<PropertyDTO> GetServerAppConfigProperties(out long hash)
		{
			var settings = ConfigurationManager.AppSettings;
			var properties = settings.AllKeys.Where(k => !HiddenAppSettings.Contains(k))
				.Select(k => new PropertyDTO { Key = k, PropertyName = k, Namespace = "AppConfig", Value = settings[k], DefaultOrCollectedValue = settings[k], ReadOnly = true })
				.ToList();
			hash = properties.Aggregate(17L, (h, p) => unchecked(h * 31 + (p.Key + "=" + p.Value).GetHashCode()));
			return properties;
		}

		public PropertyDTO SetServerProperty(PropertyDTO property, bool isUserCreated)
		{
			ServiceHelpers.RequireText(property.PropertyName, "The property name");
			var existing = FindProperty(property.Namespace, property.PropertyName);
			if (existing != null && existing.ReadOnly)
			{
				throw new FaultException<InvalidContextFault>(new InvalidContextFault(), $"The server property '{existing.Key}' is read-only.");
			}
			property.Id = existing?.Id ?? Guid.NewGuid();
			property.Key = string.IsNullOrEmpty(property.Namespace) ? property.PropertyName : property.Namespace + "." + property.PropertyName;
			property.IsUserCreated = existing?.IsUserCreated ?? isUserCreated;
			_properties.Save(property.Id, property);
			return property;
		}

		public PropertyDTO UnsetServerProperty(Guid id)
		{
			var property = GetServerProperty(id);
			_properties.Remove(id);
			return property;
		}

		#endregion

		#region Property collectors

		public PageableEnumeration<PropertyCollectorDTO> GetPropertyCollectorsPaged(Paging paging)
		{
			return ServiceHelpers.Page(_collectors.All(), paging, c => c.Name);
		}

		public PropertyCollectorDTO GetPropertyCollectorById(Guid id)
		{
			return ServiceHelpers.Require(_collectors.Get(id), "property collector", id);
		}

		public PropertyCollectorDTO SavePropertyCollector(PropertyCollectorDTO collector)
		{
			ServiceHelpers.RequireText(collector.Name, "The property collector name");
			if (collector.PlugIn == null || GetPropertyCollectorPlugInByName(collector.PlugIn.Name) == null)
			{
				throw ServiceHelpers.Invalid($"There is no property collector plug-in named '{collector.PlugIn?.Name}'.");
			}
			if (collector.Id == Guid.Empty)
			{
				collector.Id = Guid.NewGuid();
			}
			else
			{
				GetPropertyCollectorById(collector.Id);
			}
			_collectors.Save(collector.Id, collector);
			return collector;
		}

		public PropertyCollectorDTO DeletePropertyCollector(Guid id)
		{
			var collector = GetPropertyCollectorById(id);
			_collectors.Remove(id);
			return collector;
		}

		public PropertyCollectorDTO RevertPropertyCollector(Guid id)
		{
			return GetPropertyCollectorById(id);
		}

		public IEnumerable<PlugInDescription> GetPropertyCollectorPlugIns()
		{
			return new List<PlugInDescription>();
		}

		public PlugInDescription GetPropertyCollectorPlugInByName(string name)
		{
			return GetPropertyCollectorPlugIns().FirstOrDefault(p => p.Name == name);
		}

		#endregion

		#region Event log and activity

		public void LogError(string source, string message)
		{
			var entry = new EventDTO { Id = Guid.NewGuid(), Date = DateTime.UtcNow, Entity = new EntityDTO { Name = source }, Message = message, MessageType = "error" };
			_events.Save(entry.Id, entry);
			_broker.Publish(new EventLogNotificationModel { Category = source, Detail = message });
		}

		public IEnumerable<ActivityDTO> GetActivityStream(Guid? entityId)
		{
			return _activity.For(entityId);
		}

		public GlobalBannerDTO GetGlobalBanner(string previousHash, bool firstLoad)
		{
			var content = FindProperty(BannerNamespace, "Content")?.Value;
			var hash = string.IsNullOrEmpty(content) ? string.Empty : content.GetHashCode().ToString("x8");
			BannerMessageType messageType;
			Enum.TryParse(FindProperty(BannerNamespace, "MessageType")?.Value, out messageType);
			return new GlobalBannerDTO
			{
				Hash = hash,
				IsEnabled = !string.IsNullOrEmpty(content),
				Content = content,
				MessageType = messageType,
				IsDismissible = true,
				ShowIcon = true,
				HasChanged = firstLoad || hash != (previousHash ?? string.Empty)
			};
		}

		public bool TryGetEventById(Guid id, out EventDTO eventDTO)
		{
			eventDTO = _events.Get(id);
			return eventDTO != null;
		}

		public PageableEnumeration<EventDTO> GetEventsForSource(Guid sourceId, bool singleItem, Paging paging, bool includeWarnings)
		{
			var events = _events.Where(e => e.Entity != null && e.Entity.Id == sourceId && (includeWarnings || e.MessageType == "error"));
			if (singleItem)
			{
				events = events.OrderByDescending(e => e.Date).Take(1).ToList();
			}
			return PageByDate(events, paging);
		}

		public PageableEnumeration<EventDTO> GetEvents(Paging paging, bool includeWarnings)
		{
			return PageByDate(_events.Where(e => includeWarnings || e.MessageType == "error"), paging);
		}

		public EventDTO GetEventById(Guid id)
		{
			return ServiceHelpers.Require(_events.Get(id), "event", id);
		}

		public void ResolveEvent(Guid id)
		{
			GetEventById(id).Resolved = true;
		}

		public void ClearEventLog(int exceptLastCount)
		{
			foreach (var entry in _events.All().OrderByDescending(e => e.Date).Skip(Math.Max(0, exceptLastCount)))
			{
				_events.Remove(entry.Id);
			}
		}

		#endregion

		#region Diagnostics reports

		public ReportFileDetails DownloadLatestDiagnosticsReport()
		{
			var report = _reports.All().OrderByDescending(r => r.Created).FirstOrDefault();
			return report == null ? new ReportFileDetails { Status = ReportFileStatus.Missing } : report.Clone();
		}

		/// <summary>
		/// Writes a text report of the server's settings and its recent events, in a zip file as the web front end sends it.
		/// </summary>
		public ReportFileDetails GenerateDiagnosticsReport(Guid userId)
		{
			var now = DateTime.UtcNow;
			var text = new StringBuilder();
			text.AppendLine($"Diagnostics report, {now:u}");
			text.AppendLine($"Machine: {Environment.MachineName}, OS: {Environment.OSVersion}, CLR: {Environment.Version}");
			long hash;
			foreach (var property in GetServerAppConfigProperties(out hash))
			{
				text.AppendLine($"{property.Key} = {property.Value}");
			}
			foreach (var entry in _events.All().OrderByDescending(e => e.Date).Take(100))
			{
				text.AppendLine($"{entry.Date:u} {entry.MessageType} {entry.Entity?.Name}: {entry.Message}");
			}
			var report = new ReportFileDetails($"diagnostics-{now:yyyyMMdd-HHmmss}.txt")
			{
				Requested = now.ToLocalTime(),
				RequestedBy = userId,
				Created = now,
				Status = ReportFileStatus.Exists
			};
			using (var zip = new MemoryStream())
			{
				using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
				using (var writer = new StreamWriter(archive.CreateEntry(report.FileName).Open()))
				{
					writer.Write(text);
				}
				report.Content = zip.ToArray();
			}
			_reports.Save(Guid.NewGuid(), report);
			return report;
		}

		public IEnumerable<ReportFileDetails> GetDetailsOfLatestDiagnosticsReports(Guid userId)
		{
			return _reports.Where(r => r.RequestedBy == userId).OrderByDescending(r => r.Created).Select(r =>
			{
				var details = r.Clone();
				details.Content = null;
				return details;
			}).ToList();
		}

		#endregion

		#region Licences

		public IEnumerable<LicenseDTO> GetLicenses()
		{
			return new List<LicenseDTO>();
		}

		public LicenseDTO AddLicense(string rawLicense)
		{
			throw ServiceHelpers.Invalid("The licence is not valid.");
		}

		public void DeleteLicense(Guid id)
		{
			throw ServiceHelpers.Missing("licence", id);
		}

		public bool RemoteLicensesInstalled()
		{
			return false;
		}

		#endregion

		private PropertyDTO FindProperty(string propertyNamespace, string name)
		{
			return _properties.Find(p => string.Equals(p.Namespace ?? string.Empty, propertyNamespace ?? string.Empty, StringComparison.OrdinalIgnoreCase) && string.Equals(p.PropertyName, name, StringComparison.OrdinalIgnoreCase));
		}

		private static PageableEnumeration<EventDTO> PageByDate(IEnumerable<EventDTO> events, Paging paging)
		{
			paging = paging ?? Paging.Default;
			var all = events.OrderByDescending(e => e.Date).ToList();
			return new PageableEnumeration<EventDTO>(paging.IsPaged ? all.Skip(paging.SkipCount).Take(paging.PageSize) : all, all.Count, paging);
		}
	}
}
