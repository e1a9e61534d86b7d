// Stand-in for the Brevo C# SDK: posts a transactional e-mail to BasePath + "/smtp/email".
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using sib_api_v3_sdk.Client;
using sib_api_v3_sdk.Model;

namespace sib_api_v3_sdk.Api;

/// <summary>
/// Posts the mail as JSON with each ApiKey entry as a header; a refusal throws
/// HttpRequestException, where the SDK throws ApiException.
/// </summary>
public class TransactionalEmailsApi(Configuration configuration)
{
    private static readonly HttpClient HttpClient = new();

    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Throws HttpRequestException when the API does not answer with a success.</summary>
    public async Task<CreateSmtpEmail> SendTransacEmailAsync(SendSmtpEmail sendSmtpEmail)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, configuration.BasePath + "/smtp/email");
        request.Content = JsonContent.Create(sendSmtpEmail, options: JsonOptions);

        foreach (var (name, value) in configuration.ApiKey)
            request.Headers.Add(name, value);

        using var response = await HttpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Error calling SendTransacEmail: {(int)response.StatusCode} "
                                           + await response.Content.ReadAsStringAsync(), null, response.StatusCode);

        return await response.Content.ReadFromJsonAsync<CreateSmtpEmail>(JsonOptions) ?? new CreateSmtpEmail();
    }
}
