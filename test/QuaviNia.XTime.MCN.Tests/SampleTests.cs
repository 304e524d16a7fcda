/*
 * Checks the sample routes. The plain route answers 42 to anyone; the authorized route returns 401
 * without credentials or with a wrong password, and 42 to a registered student signing in with
 * Basic credentials.
 */
using System.Net;
using System.Net.Http.Json;

namespace QuaviNia.XTime.MCN.Tests;

public class SampleTests(McnHost host) : IClassFixture<McnHost>
{
    [Fact]
    public async Task Sample_answers_anyone_and_the_authorized_route_only_a_signed_in_user()
    {
        Assert.Equal(42, (await host.CreateClient().GetFromJsonAsync<Samples.SampleDto>("/api/app/sample/get")).Value);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/api/app/sample/get-authorized")).StatusCode);
        var student = await host.StudentAsync("13900000001");
        Assert.Equal(42, (await student.GetFromJsonAsync<Samples.SampleDto>("/api/app/sample/get-authorized")).Value);
        // Same phone number, wrong password: the registered user is refused like an anonymous
        // caller.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SignIn("13900000001", "Wrong0rd!").GetAsync("/api/app/sample/get-authorized")).StatusCode);
    }
}
