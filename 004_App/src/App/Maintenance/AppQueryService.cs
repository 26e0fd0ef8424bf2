/*
 * Wraps each store-server call in a blocking static method. Each method builds a request object,
 * serializes it with ApiClient.SerializeJson, and stores the JSON in the one field of a private
 * query class. It then runs that class's loader through Task.Run and waits for the
 * ApiClient.FetchItem or FetchList task. Endpoints come from Resources.StringTable getters.
 * SearchApps, GetAppsByClassify and GetAppsByIds share GetString422 and differ only in the JSON
 * body they send. The DataContract classes at the end fix the JSON field names of those bodies and
 * of the responses.
 */
using ObdeLin.Apps;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace App.Maintenance
{
	internal class AppQueryService
	{
		/// <summary>
		/// The field named packageName carries the whole serialized search request, for example
		/// {"appName":…,"pageNum":1,"pageSize":20}. The Wait blocks the calling thread until the
		/// request ends; a faulted task rethrows from Wait as an AggregateException. A null
		/// response gives null rather than an empty list, so callers must check for null.
		/// </summary>
		internal static List<StoreAppInfo> SearchApps(string appName, int pageNum, int pageSize)
		{
			AppQueryService.AppNameListQuery query = new AppQueryService.AppNameListQuery();
			AppSearchRequest request = new AppSearchRequest();
			request.appName = appName;
			request.pageNum = pageNum;
			request.pageSize = pageSize;
			query.packageName = ApiClient.SerializeJson(request);
			Task<AppListResponse> task = Task.Run<AppListResponse>(() => query.LoadAppList());
			task.Wait();
			List<StoreAppInfo> result;
			if (task.Result != null)
			{
				result = task.Result.Apps;
			}
			else
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// The serialized body goes into the field named appName. ClassifyAppsRequest.appName is
		/// never set here and keeps its default of null. The call uses the same endpoint as
		/// SearchApps, and the server tells the two apart only by the body.
		/// </summary>
		internal static List<StoreAppInfo> GetAppsByClassify(int appClassifyId, int pageNum, int pageSize)
		{
			AppQueryService.ClassifyAppsQuery query = new AppQueryService.ClassifyAppsQuery();
			ClassifyAppsRequest request = new ClassifyAppsRequest();
			request.appClassifyId = appClassifyId;
			request.pageNum = pageNum;
			request.pageSize = pageSize;
			query.appName = ApiClient.SerializeJson(request);
			Task<AppListResponse> task = Task.Run<AppListResponse>(() => query.LoadClassifyApps());
			task.Wait();
			List<StoreAppInfo> result;
			if (task.Result != null)
			{
				result = task.Result.Apps;
			}
			else
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// This call sends no paging fields and uses its own endpoint (GetString426). As in the
		/// other list methods, a null response becomes a null result.
		/// </summary>
		internal static List<StoreAppInfo> GetAppsByPackageNames(string[] packageNames)
		{
			AppQueryService.PackageNamesQuery query = new AppQueryService.PackageNamesQuery();
			PackageNamesRequest request = new PackageNamesRequest();
			request.packageNames = packageNames;
			query.packageNames = ApiClient.SerializeJson(request);
			Task<AppListResponse> task = Task.Run<AppListResponse>(() => query.LoadPackageApps());
			task.Wait();
			List<StoreAppInfo> result;
			if (task.Result != null)
			{
				result = task.Result.Apps;
			}
			else
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Only PackageName and VersionNo are copied from each installed app, so each body entry
		/// has just the "packageName" and "versionNo" fields. A null packages list throws in the
		/// foreach before any request is made. The response is returned as-is and may be null.
		/// </summary>
		internal static InstalledAppsResult GetPackageUpdates(List<InstalledAppInfo> packages)
		{
			AppQueryService.PackageUpdateQuery query = new AppQueryService.PackageUpdateQuery();
			List<PackageVersion> list = new List<PackageVersion>();
			foreach (InstalledAppInfo app in packages)
			{
				list.Add(new PackageVersion
				{
					PackageName = app.PackageName,
					VersionNo = app.VersionNo
				});
			}
			query.packageList = ApiClient.SerializeJson(list);
			Task<InstalledAppsResult> task = Task.Run<InstalledAppsResult>(() => query.LoadPackageUpdates());
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// Unlike GetPackageUpdates, this serializes the full InstalledAppInfo objects. The
		/// InstalledAppsResult it gets back is discarded; the Wait only makes the caller block
		/// until the report completes or throws.
		/// </summary>
		internal static void ReportPackages(List<InstalledAppInfo> packages)
		{
			AppQueryService.PackageReportQuery query = new AppQueryService.PackageReportQuery();
			query.packageList = ApiClient.SerializeJson(packages);
			Task.Run<InstalledAppsResult>(() => query.SendPackageReport()).Wait();
		}

		/// <summary>
		/// includeDetails is passed through as the third FetchItem argument. Every other FetchItem
		/// call here passes true, except the upgrade check, which passes false. The detail endpoint
		/// is the only one whose flag the caller can choose.
		/// </summary>
		internal static StoreAppInfo GetAppDetail(int appId, bool includeDetails = true)
		{
			AppQueryService.AppDetailQuery query = new AppQueryService.AppDetailQuery();
			query.includeDetails = includeDetails;
			AppDetailRequest request = new AppDetailRequest();
			request.appId = appId;
			query.appId = ApiClient.SerializeJson(request);
			Task<StoreAppInfo> task = Task.Run<StoreAppInfo>(() => query.LoadAppDetail());
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// actionType is 2 when isSecondAction is true and 1 otherwise. For example, appId 7 with
		/// true serializes as {"appId":7,"type":2}. The response is ignored.
		/// </summary>
		internal static void ReportAppAction(int appId, bool isSecondAction)
		{
			AppQueryService.AppActionQuery query = new AppQueryService.AppActionQuery();
			AppActionRequest request = new AppActionRequest();
			request.appId = appId;
			request.actionType = (isSecondAction ? 2 : 1);
			query.appAction = ApiClient.SerializeJson(request);
			Task.Run<AppListResponse>(() => query.LoadAppAction()).Wait();
		}

		/// <summary>
		/// The body is the same as in ReportAppAction, but it goes to a different endpoint
		/// (GetString431 instead of GetString430). The response is ignored.
		/// </summary>
		internal static void SendAppAction(int appId, bool isSecondAction)
		{
			AppQueryService.AppActionReportQuery query = new AppQueryService.AppActionReportQuery();
			AppActionRequest request = new AppActionRequest();
			request.appId = appId;
			request.actionType = (isSecondAction ? 2 : 1);
			query.appAction = ApiClient.SerializeJson(request);
			Task.Run<AppListResponse>(() => query.LoadAppActionReport()).Wait();
		}

		/// <summary>
		/// The body combines the caller's versionName with two fixed AppConstants values. The
		/// string result is discarded, so this method only blocks until the request finishes.
		/// </summary>
		internal static void CheckUpgrade(string versionName)
		{
			AppQueryService.UpgradeCheckQuery query = new AppQueryService.UpgradeCheckQuery();
			CheckUpReq checkUpReq = new CheckUpReq();
			checkUpReq.versionName = versionName;
			checkUpReq.softChannel = AppConstants.DefaultValueOne;
			checkUpReq.softName = AppConstants.DefaultValueTwo;
			query.checkRequest = ApiClient.SerializeJson(checkUpReq);
			Task.Run<string>(() => query.LoadUpgradeCheck()).Wait();
		}

		/// <summary>
		/// No JSON body is built here. The only request value is the string that ApiClient.GetToken
		/// returns, and it goes to FetchList rather than FetchItem. The result comes back as a list
		/// of PackageMenuInfo.
		/// </summary>
		internal static List<PackageMenuInfo> GetDeviceApps()
		{
			AppQueryService.DeviceAppsQuery query = new AppQueryService.DeviceAppsQuery();
			query.requestFlag = ApiClient.GetToken(Resources.StringTable.GetString12(), true);
			Task<List<PackageMenuInfo>> task = Task.Run<List<PackageMenuInfo>>(() => query.LoadDeviceApps());
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// It uses the same AppIdRequest body as GetDownloadUrl, with a long id. This endpoint
		/// returns the full DownloadInfo record rather than just a URL.
		/// </summary>
		internal static DownloadInfo GetDownloadInfo(long appId)
		{
			AppQueryService.DownloadInfoQuery query = new AppQueryService.DownloadInfoQuery();
			AppIdRequest request = new AppIdRequest();
			request.AppId = appId;
			query.appId = ApiClient.SerializeJson(request);
			Task<DownloadInfo> task = Task.Run<DownloadInfo>(() => query.LoadDownloadInfo());
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// Sends the same {"appId":…} body as GetDownloadInfo, but to GetString424, and returns the
		/// response as a plain string.
		/// </summary>
		internal static string GetDownloadUrl(long appId)
		{
			AppQueryService.DownloadUrlQuery query = new AppQueryService.DownloadUrlQuery();
			AppIdRequest request = new AppIdRequest();
			request.AppId = appId;
			query.appId = ApiClient.SerializeJson(request);
			Task<string> task = Task.Run<string>(() => query.LoadDownloadUrl());
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// A null response and an empty ConfigValue both become null. For example,
		/// {"configValue":""} yields null, so callers need only a null check.
		/// </summary>
		internal static string GetConfigValue()
		{
			ConfigResponse config = AppQueryService.GetConfig(Resources.StringTable.GetString174());
			string result;
			if (config != null && !string.IsNullOrEmpty(config.ConfigValue))
			{
				result = config.ConfigValue;
			}
			else
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// The single configuration lookup used by GetConfigValue. The key comes from the caller
		/// and is wrapped as {"configNo":…}.
		/// </summary>
		private static ConfigResponse GetConfig(string configNo)
		{
			AppQueryService.ConfigQuery query = new AppQueryService.ConfigQuery();
			ConfigRequest request = new ConfigRequest();
			request.configNo = configNo;
			query.configNo = ApiClient.SerializeJson(request);
			Task<ConfigResponse> task = Task.Run<ConfigResponse>(() => query.LoadConfig());
			task.Wait();
			return task.Result;
		}

		/// <summary>
		/// Shares the GetString422 endpoint with SearchApps and GetAppsByClassify. Here the appIds
		/// array is the filter, and it is paged by pageNum and pageSize.
		/// </summary>
		internal static List<StoreAppInfo> GetAppsByIds(int[] appIds, int pageNum, int pageSize)
		{
			AppQueryService.AppIdsQuery query = new AppQueryService.AppIdsQuery();
			AppIdsPageRequest request = new AppIdsPageRequest();
			request.appIds = appIds;
			request.pageNum = pageNum;
			request.pageSize = pageSize;
			query.appIds = ApiClient.SerializeJson(request);
			Task<AppListResponse> task = Task.Run<AppListResponse>(() => query.LoadAppsByIds());
			task.Wait();
			List<StoreAppInfo> result;
			if (task.Result != null)
			{
				result = task.Result.Apps;
			}
			else
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Each query class holds one pre-serialized JSON string. Its loader is called inside the
		/// Task.Run lambda, so the string must be assigned before Task.Run starts.
		/// </summary>
		private sealed class AppNameListQuery
		{
			public string packageName;

			internal Task<AppListResponse> LoadAppList()
			{
				return ApiClient.FetchItem<AppListResponse>(Resources.StringTable.GetString422(), this.packageName, true);
			}
		}

		private sealed class DownloadInfoQuery
		{
			public string appId;

			internal Task<DownloadInfo> LoadDownloadInfo()
			{
				return ApiClient.FetchItem<DownloadInfo>(Resources.StringTable.GetString423(), this.appId, true);
			}
		}

		private sealed class DownloadUrlQuery
		{
			public string appId;

			internal Task<string> LoadDownloadUrl()
			{
				return ApiClient.FetchItem<string>(Resources.StringTable.GetString424(), this.appId, true);
			}
		}

		private sealed class ConfigQuery
		{
			public string configNo;

			internal Task<ConfigResponse> LoadConfig()
			{
				return ApiClient.FetchItem<ConfigResponse>(Resources.StringTable.GetString425(), this.configNo, true);
			}
		}

		private sealed class AppIdsQuery
		{
			public string appIds;

			internal Task<AppListResponse> LoadAppsByIds()
			{
				return ApiClient.FetchItem<AppListResponse>(Resources.StringTable.GetString422(), this.appIds, true);
			}
		}

		private sealed class ClassifyAppsQuery
		{
			public string appName;

			internal Task<AppListResponse> LoadClassifyApps()
			{
				return ApiClient.FetchItem<AppListResponse>(Resources.StringTable.GetString422(), this.appName, true);
			}
		}

		private sealed class PackageNamesQuery
		{
			public string packageNames;

			internal Task<AppListResponse> LoadPackageApps()
			{
				return ApiClient.FetchItem<AppListResponse>(Resources.StringTable.GetString426(), this.packageNames, true);
			}
		}

		private sealed class PackageUpdateQuery
		{
			public string packageList;

			internal Task<InstalledAppsResult> LoadPackageUpdates()
			{
				return ApiClient.FetchItem<InstalledAppsResult>(Resources.StringTable.GetString427(), this.packageList, true);
			}
		}

		private sealed class PackageReportQuery
		{
			public string packageList;

			internal Task<InstalledAppsResult> SendPackageReport()
			{
				return ApiClient.FetchItem<InstalledAppsResult>(Resources.StringTable.GetString428(), this.packageList, true);
			}
		}

		private sealed class AppDetailQuery
		{
			public string appId;

			/// <summary>
			/// Forwarded unchanged as FetchItem's third argument in place of the fixed true the
			/// other queries use.
			/// </summary>
			public bool includeDetails;

			internal Task<StoreAppInfo> LoadAppDetail()
			{
				return ApiClient.FetchItem<StoreAppInfo>(Resources.StringTable.GetString429(), this.appId, this.includeDetails);
			}
		}

		private sealed class AppActionQuery
		{
			public string appAction;

			internal Task<AppListResponse> LoadAppAction()
			{
				return ApiClient.FetchItem<AppListResponse>(Resources.StringTable.GetString430(), this.appAction, true);
			}
		}

		private sealed class AppActionReportQuery
		{
			public string appAction;

			internal Task<AppListResponse> LoadAppActionReport()
			{
				return ApiClient.FetchItem<AppListResponse>(Resources.StringTable.GetString431(), this.appAction, true);
			}
		}

		private sealed class UpgradeCheckQuery
		{
			public string checkRequest;

			internal Task<string> LoadUpgradeCheck()
			{
				// This is the only FetchItem call here that passes false as the third argument.
				return ApiClient.FetchItem<string>(Resources.StringTable.GetString432(), this.checkRequest, false);
			}
		}

		private sealed class DeviceAppsQuery
		{
			public string requestFlag;

			internal Task<List<PackageMenuInfo>> LoadDeviceApps()
			{
				return ApiClient.FetchList<PackageMenuInfo>(Resources.StringTable.GetString433(), this.requestFlag);
			}
		}
	}

	/// <summary>
	/// The per-package entry sent by GetPackageUpdates. It carries only the name and version, under
	/// the JSON keys "packageName" and "versionNo".
	/// </summary>
	[DataContract]
	internal class PackageVersion
	{
		[DataMember(Name = "packageName")]
		internal string PackageName
		{
			get
			{
				return this.packageName;
			}
			set
			{
				this.packageName = value;
			}
		}

		[DataMember(Name = "versionNo")]
		internal string VersionNo
		{
			get
			{
				return this.versionNo;
			}
			set
			{
				this.versionNo = value;
			}
		}

		private string packageName;

		private string versionNo;
	}

	/// <summary>
	/// Body for GetAppsByClassify. Its appName member is serialized even though that method never
	/// assigns it.
	/// </summary>
	[DataContract]
	internal class ClassifyAppsRequest
	{
		[DataMember(Name = "appClassifyId")]
		internal int appClassifyId;

		[DataMember(Name = "appName")]
		internal string appName;

		[DataMember(Name = "pageNum")]
		internal int pageNum;

		[DataMember(Name = "pageSize")]
		internal int pageSize;
	}

	[DataContract]
	internal class AppSearchRequest
	{
		[DataMember(Name = "appName")]
		internal string appName;

		[DataMember(Name = "pageNum")]
		internal int pageNum;

		[DataMember(Name = "pageSize")]
		internal int pageSize;
	}

	/// <summary>
	/// Body for GetAppsByIds. The id array is sent under "appIds" together with the paging fields.
	/// </summary>
	[DataContract]
	internal class AppIdsPageRequest
	{
		[DataMember(Name = "appIds")]
		internal int[] appIds;

		[DataMember(Name = "pageNum")]
		internal int pageNum;

		[DataMember(Name = "pageSize")]
		internal int pageSize;
	}

	[DataContract]
	internal class PackageNamesRequest
	{
		[DataMember(Name = "packageNames")]
		internal string[] packageNames;
	}

	/// <summary>
	/// Pairs a list of full installed-app records with paging fields under "packageList", "pageNum"
	/// and "pageSize".
	/// </summary>
	[DataContract]
	internal class PackageListRequest
	{
		[DataMember(Name = "packageList")]
		internal List<InstalledAppInfo> packageList;

		[DataMember(Name = "pageNum")]
		internal int pageNum;

		[DataMember(Name = "pageSize")]
		internal int pageSize;
	}

	/// <summary>
	/// Maps the response's "list" array to Apps. The list methods return Apps directly, so a
	/// response without "list" gives them a null list too.
	/// </summary>
	[DataContract]
	internal class AppListResponse
	{
		[DataMember(Name = "list")]
		internal List<StoreAppInfo> Apps
		{
			get
			{
				return this.apps;
			}
			set
			{
				this.apps = value;
			}
		}

		private List<StoreAppInfo> apps;
	}

	/// <summary>
	/// The response of both GetPackageUpdates and ReportPackages. Only GetPackageUpdates hands it
	/// back to the caller; ReportPackages discards it.
	/// </summary>
	[DataContract]
	internal class InstalledAppsResult
	{
		[DataMember(Name = "deviceApps")]
		internal List<StoreAppInfo> DeviceApps
		{
			get
			{
				return this.deviceApps;
			}
			set
			{
				this.deviceApps = value;
			}
		}

		[DataMember(Name = "myApps")]
		internal List<StoreAppInfo> MyApps
		{
			get
			{
				return this.myApps;
			}
			set
			{
				this.myApps = value;
			}
		}

		[DataMember(Name = "fromServer")]
		internal bool FromServer
		{
			get
			{
				return this.fromServer;
			}
			set
			{
				this.fromServer = value;
			}
		}

		private List<StoreAppInfo> deviceApps;

		private List<StoreAppInfo> myApps;

		private bool fromServer;
	}

	[DataContract]
	internal class AppDetailRequest
	{
		[DataMember(Name = "appId")]
		internal int appId;
	}

	[DataContract]
	internal class AppActionRequest
	{
		[DataMember(Name = "appId")]
		internal int appId;

		/// <summary>
		/// Sent under the JSON name "type". ReportAppAction and SendAppAction set it to 1 or 2.
		/// </summary>
		[DataMember(Name = "type")]
		internal int actionType;
	}

	/// <summary>
	/// Body for both download calls. The id is a long here, while AppDetailRequest uses an int.
	/// </summary>
	[DataContract]
	internal class AppIdRequest
	{
		[DataMember(Name = "appId")]
		internal long AppId
		{
			get
			{
				return this.appId;
			}
			set
			{
				this.appId = value;
			}
		}

		private long appId;
	}

	/// <summary>
	/// Returned by GetDownloadInfo. Its fields map "appId", "downloadUrl", "providerAppId" and
	/// "fileName".
	/// </summary>
	[DataContract]
	internal class DownloadInfo
	{
		[DataMember(Name = "appId")]
		internal long AppId
		{
			get
			{
				return this.appId;
			}
			set
			{
				this.appId = value;
			}
		}

		[DataMember(Name = "downloadUrl")]
		internal string DownloadUrl
		{
			get
			{
				return this.downloadUrl;
			}
			set
			{
				this.downloadUrl = value;
			}
		}

		[DataMember(Name = "providerAppId")]
		internal string ProviderAppId
		{
			get
			{
				return this.providerAppId;
			}
			set
			{
				this.providerAppId = value;
			}
		}

		[DataMember(Name = "fileName")]
		internal string FileName
		{
			get
			{
				return this.fileName;
			}
			set
			{
				this.fileName = value;
			}
		}

		private long appId;

		private string downloadUrl;

		private string providerAppId;

		private string fileName;
	}

	[DataContract]
	internal class ConfigRequest
	{
		[DataMember(Name = "configNo")]
		internal string configNo;
	}

	[DataContract]
	internal class ResourceInfo
	{
		[DataMember(Name = "code")]
		internal string code;

		[DataMember(Name = "size")]
		internal int size;
	}

	/// <summary>
	/// ConfigValue is the only member GetConfigValue reads; an empty value there is treated the
	/// same as a missing response.
	/// </summary>
	[DataContract]
	internal class ConfigResponse
	{
		[DataMember(Name = "configNo")]
		internal string configNo;

		[DataMember(Name = "configValue")]
		internal string ConfigValue;
	}
}
