using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Identity;

namespace QuaviNia.XTime.MCN.Tests;

/// <summary>The Host with a SQLite file of its own and the in-memory cache.</summary>
public class McnHost : WebApplicationFactory<Program>
{
    public const string Password = "Passw0rd!";

    private readonly string _database = Path.Combine(Path.GetTempPath(), $"mcn-test-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_database}");
        builder.UseSetting("Redis:Configuration", "");
    }

    /// <summary>Puts the code where the SMS sender would, as the app does before registering.</summary>
    public Task SendCodeAsync(string phone, string code)
    {
        return Services.GetRequiredService<IDistributedCache>().SetStringAsync($"Mobile_Verification_Code_{phone}", code);
    }

    public Task<HttpResponseMessage> RegisterAsync(string phone, string code, string password = Password, string inviter = null, string tenant = "t1")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/app/account/register-student")
        {
            Content = JsonContent.Create(new { phone, password, code, inviter })
        };
        if (tenant != null)
        {
            request.Headers.Add("__tenant", tenant);
        }
        return CreateClient().SendAsync(request);
    }

    /// <summary>Registers a student and returns a client signed in as them.</summary>
    public async Task<HttpClient> StudentAsync(string phone, string inviter = null)
    {
        await SendCodeAsync(phone, "246810");
        (await RegisterAsync(phone, "246810", inviter: inviter)).EnsureSuccessStatusCode();
        return SignIn(phone);
    }

    public HttpClient SignIn(string userNameOrPhone, string password = Password)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userNameOrPhone}:{password}")));
        return client;
    }

    /// <summary>Gives a registered user the teacher role (data, as the back office would) and returns the user.</summary>
    public async Task<IdentityUser> MakeTeacherAsync(string phone, string name)
    {
        using var scope = Services.CreateScope();
        var userManager = scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
        var user = await userManager.Users.SingleAsync(x => x.PhoneNumber == phone);
        user.Name = name;
        await userManager.UpdateAsync(user);
        await userManager.AddToRoleAsync(user, "MCNTeacher");
        return user;
    }

    /// <summary>Gives a registered user the back office's role <c>admin</c> (data, as the back office would).</summary>
    public async Task MakeAdminAsync(string phone)
    {
        using var scope = Services.CreateScope();
        var userManager = scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
        await userManager.AddToRoleAsync(await userManager.Users.SingleAsync(x => x.PhoneNumber == phone), "admin");
    }

    /// <summary>The code of the rule a refused call broke.</summary>
    public static async Task<string> ErrorCodeAsync(HttpResponseMessage response)
    {
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("code").GetString();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        File.Delete(_database);
    }
}
