using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace App.Maintenance;

internal class ApiClient
{
    internal static readonly bool IsProduction = true;

    private static readonly HttpClient Http = new HttpClient();

    internal static readonly string BaseUrl = IsProduction ? AppConstants.ValueOne : AppConstants.ValueTwo;

    private static readonly string ApiUrl = BaseUrl + StringTable.GetString181();

    internal static readonly string AltBaseUrl = IsProduction ? AppConstants.ValueThree : AppConstants.ValueFour;

    internal static string CachedToken;

    internal static ErrorCallback OnError;

    internal static string DeviceId = StringTable.GetString12();

    private static string sessionCache;

    [DataContract]
    public class TokenRequest
    {
        [DataMember(Name = "cdd")] public string ClientId;
        [DataMember(Name = "md")] public string Fingerprint;
        [DataMember(Name = "sid")] public int SessionId;
        [DataMember(Name = "ct")] public int Category;
        [DataMember(Name = "cf")] public int Platform;
    }

    internal delegate void ErrorCallback(int code, string message);

    internal static void Configure(string deviceId, ErrorCallback callback)
    {
        try
        {
            DeviceId = deviceId;
            OnError = callback;
            Http.Timeout = new TimeSpan(0, 0, 10);
        }
        catch
        {
        }
    }

    internal static string GetToken(string token, bool useCached)
    {
        if (CachedToken != null & useCached)
            return CachedToken;
        CachedToken = SerializeJson(new TokenBody
        {
            Token = token
        });
        return CachedToken;
    }

    public static string GetSession()
    {
        if (sessionCache == null)
        {
            var request = new TokenRequest
            {
                ClientId = DeviceId,
                SessionId = 1,
                Platform = 1,
                Category = 9,
                Fingerprint = SystemHelper.MachineId
            };
            sessionCache = SerializeJson(request);
        }

        return sessionCache;
    }

    internal static async Task<List<T0>> FetchList<T0>(string path, string body)
    {
        List<T0> result;
        var response = await PostForList<T0>(path, body);
        if (response.Code != 0)
        {
            OnError?.Invoke(response.Code, response.Message);
            result = null;
        }
        else
        {
            result = response.Data;
        }

        return result;
    }

    internal static async Task<T0> FetchItem<T0>(string path, string body, bool reportErrors)
    {
        T0 result = default;
        var response = await PostForObject<T0>(path, body);
        if (response == null)
        {
            result = default;
        }
        else if (response.Code != 0 & reportErrors)
        {
            OnError?.Invoke(response.Code, response.Message);
            result = default;
        }
        else
        {
            result = response.Data;
        }

        return result;
    }


    internal static async Task<ListResponse<T0>> PostForList<T0>(string path, string body)
    {
        StringContent content = new StringContent(body);
        ApplyHeaders(content, null);
        ListResponse<T0> response = null;
        try
        {
            var message = await Http.PostAsync(ApiUrl + path, content);
            var text = await message.Content.ReadAsStringAsync();
            response = (ListResponse<T0>)DeserializeJson(text, new ListResponse<T0>());
        }
        catch (Exception ex)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString434() + ex.Message);
        }

        if (response == null)
        {
            var failed = new ListResponse<T0>();
            failed.Code = -100;
            failed.Message = StringTable.GetString9();
            response = failed;
        }

        return response;
    }

    internal static async Task<ApiResponse<T0>> PostForObject<T0>(string path, string body)
    {
        ApiResponse<T0> response = null;
        try
        {
            StringContent content = new StringContent(body);
            ApplyHeaders(content, null);
            var message = await Http.PostAsync(ApiUrl + path, content);
            var text = await message.Content.ReadAsStringAsync();
            response = (ApiResponse<T0>)DeserializeJson(text, new ApiResponse<T0>());
        }
        catch (Exception ex)
        {
            CacheManager.LogIfNotEmpty(StringTable.GetString434() + ex.Message);
        }

        if (response == null && !path.Contains(StringTable.GetString430()))
        {
            var failed = new ApiResponse<T0>();
            failed.Code = -100;
            failed.Message = StringTable.GetString9();
            response = failed;
        }
        else if (response != null && response.Code == 0 && response.Data == null)
        {
            response = (ApiResponse<T0>)DeserializeJson(StringTable.GetString435(), new ApiResponse<T0>());
        }

        return response;
    }

    internal static void ApplyHeaders(StringContent content, WebClient client)
    {
        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        string timestamp = (((DateTime.UtcNow.Ticks - epoch.Ticks) / 10000L)).ToString() ?? StringTable.GetString12();
        string salt = AppConstants.CombinedValueA;
        string session = GetSession();
        string appKey = StringTable.GetString175();
        string signSource = salt + StringTable.GetString176() + appKey + StringTable.GetString177() + timestamp + StringTable.GetString178() + session + salt;
        if (content != null)
        {
            content.Headers.Add(StringTable.GetString178(), session);
            content.Headers.Add(StringTable.GetString176(), appKey);
            content.Headers.Add(StringTable.GetString177(), timestamp);
            content.Headers.Add(StringTable.GetString179(), Md5Hash(signSource));
            content.Headers.ContentType.MediaType = StringTable.GetString180();
        }

        if (client != null)
        {
            client.Headers.Add(StringTable.GetString178(), session);
            client.Headers.Add(StringTable.GetString176(), appKey);
            client.Headers.Add(StringTable.GetString177(), timestamp);
            client.Headers.Add(StringTable.GetString179(), Md5Hash(signSource));
        }
    }


    internal static object DeserializeJson(string json, object template)
    {
        try
        {
            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(template.GetType());
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return serializer.ReadObject(stream);
        }
        catch
        {
            return null;
        }
    }

    internal static string SerializeJson(object value)
    {
        DataContractJsonSerializer serializer = new DataContractJsonSerializer(value.GetType());
        MemoryStream stream = new MemoryStream();
        serializer.WriteObject(stream, value);
        byte[] buffer = new byte[stream.Length];
        stream.Position = 0L;
        stream.Read(buffer, 0, (int)stream.Length);
        return Encoding.UTF8.GetString(buffer);
    }

    internal static string Md5Hash(string text)
    {
        try
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] input = Encoding.Default.GetBytes(text);
            byte[] hash = md5.ComputeHash(input);
            md5.Clear();
            string hex = StringTable.GetString12();
            for (int i = 0; i < hash.Length; i++)
            {
                hex += hash[i].ToString(StringTable.GetString173()).PadLeft(2, '0');
            }

            text = hex.ToLower();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }

        return text;
    }
}
