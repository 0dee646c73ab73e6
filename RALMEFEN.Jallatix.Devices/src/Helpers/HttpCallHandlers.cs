using RALMEFEN.Jallatix.Devices.TestConfigModels;
using System.Collections.Specialized;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Web;

namespace RALMEFEN.Jallatix.Devices.Helpers;

/// <summary>
/// Provides methods for making HTTP calls to retrieve test configurations and save test readings.
/// </summary>
/// <remarks>
/// Use this class to encapsulate HTTP call logic in order to improve testability and maintainability.
/// </remarks>
public class HttpCallHandlers
{
    private readonly string _baseUrl;

    /// <summary>
    /// Provides methods for making HTTP calls to retrieve test configurations and save test readings.
    /// </summary>
    /// <remarks>
    /// Use this class to encapsulate HTTP call logic in order to improve testability and maintainability.
    /// </remarks>
    public HttpCallHandlers(string baseUrl)
    {
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// Retrieves the test configuration for a given test ID.
    /// </summary>
    /// <param name="testId">The ID of the test to retrieve the configuration for.</param>
    /// <param name="accessToken">The access token to use for authentication.</param>
    /// <returns>The HTTP response message containing the test configuration.</returns>
    public async Task<HttpResponseMessage> GetTestConfiguration(string testId, string accessToken)
    {
        // A new HttpClient is built and disposed on every call, so no headers or base address
        // carry over between requests.
        using var client = new HttpClient
        {
            BaseAddress = new Uri(_baseUrl)
        };

        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // Parsing an empty string gives a collection whose ToString URL-encodes the test id when
        // it builds the query.
        NameValueCollection queryString = HttpUtility.ParseQueryString(string.Empty);
        queryString["searchValue"] = testId;
        var queryParameters = queryString.ToString();

        // The response is returned unchecked; callers must test the status code themselves.
        return await client.GetAsync($"/api/testcreation?{queryParameters}");
    }

    /// <summary>
    /// Saves the given test readings to the server.
    /// </summary>
    /// <param name="testReadings">The test readings to save.</param>
    /// <param name="accessToken">The access token to use for authentication.</param>
    /// <returns>The HTTP response message from the server.</returns>
    public async Task<HttpResponseMessage> SaveTestReadings(TestReadings testReadings, string accessToken)
    {
        using var client = new HttpClient
        {
            BaseAddress = new Uri(_baseUrl)
        };

        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // The readings are serialized as JSON with System.Text.Json defaults and sent with a JSON
        // content type.
        JsonContent data = JsonContent.Create(testReadings);

        return await client.PostAsync("/api/testCreation/saveTestReadings", data);
    }
}
