// Stand-in for the cloud's user and application records: settings.json in the data folder (written with defaults when absent).
using System.Text.Json;
using System.Text.Json.Serialization;
using ElreFen.ServiceModel.Data;

namespace CloudStandIn;

public class Settings
{
    public int AccessTokenSeconds { get; set; } = 3600;
    /// <summary>Username of the user that authorize signs in (no login page); the first user when empty.</summary>
    public string SignInUser { get; set; }
    public List<string> Buckets { get; set; } = new();
    public List<StandInUser> Users { get; set; } = new();

    [JsonIgnore]
    public StandInUser SignedIn => Users.FirstOrDefault(u => u.User.Username == SignInUser) ?? Users.First();

    public static Settings Load(string folder)
    {
        var file = Path.Combine(folder, "settings.json");
        var options = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        if (File.Exists(file))
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), options);
        var settings = new Settings
        {
            SignInUser = "tester",
            Buckets = { "errorlogs-local", "datafiles-local", "errorlogs-development", "datafiles-development", "errorlogs-staging", "datafiles-staging", "errorlogs", "datafiles" },
            Users = { new StandInUser
            {
                User = new User { UserId = 1, OrganizationId = 1, Username = "tester", Name = "Test User", Email = "tester@example.com", CreatedAt = DateTime.UtcNow },
                OrganizationName = "Test Organization",
                Applications = { new ApplicationAccess { Name = "CrystalControlWeb", AccessLevel = "Admin" } },
            } },
        };
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, JsonSerializer.Serialize(settings, options));
        return settings;
    }
}

public class StandInUser
{
    public User User { get; set; }
    public string OrganizationName { get; set; }
    public List<ApplicationAccess> Applications { get; set; } = new();
}

public class ApplicationAccess
{
    public string Name { get; set; }
    public string AccessLevel { get; set; }
    public DateTime? AccessValidUntil { get; set; }
}
