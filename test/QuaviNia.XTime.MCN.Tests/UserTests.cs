/*
 * Checks registration, profiles and the student, back-office and teacher user routes over HTTP
 * against one McnHost shared across the class. host.StudentAsync registers and signs in a phone
 * number. MakeTeacherAsync and MakeAdminAsync are then called on a number that is already
 * registered. Repositories resolved in a DI scope let tests read roles and invitation codes
 * directly. Most failures are compared as code strings read by McnHost.ErrorCodeAsync, and each
 * test uses its own phone numbers so that users from other tests do not change counts.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.MCN.Enum;
using QuaviNia.XTime.MCN.User.App.Dtos;
using QuaviNia.XTime.Site.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;
using AdminDtos = QuaviNia.XTime.MCN.User.Admin.Dtos;
using TeacherDtos = QuaviNia.XTime.MCN.User.Teacher.Dtos;

namespace QuaviNia.XTime.MCN.Tests;

/// <summary>
/// xUnit's class fixture gives every test here the same McnHost, so registrations persist across
/// tests.
/// </summary>
public class UserTests(McnHost host) : IClassFixture<McnHost>
{
    [Fact]
    public async Task Registration_makes_a_student_with_an_invitation_code_who_signs_in_by_phone()
    {
        var student = await host.StudentAsync("13910000001");
        var profile = await student.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student");
        Assert.Equal("13910000001", profile.PhoneNumber);
        using var scope = host.Services.CreateScope();
        // Registration gives the user exactly one role, MCNStudent, and exactly one invitation
        // code row.
        var roles = await scope.ServiceProvider.GetRequiredService<IIdentityUserRepository>().GetRolesAsync(profile.UserId);
        Assert.Equal("MCNStudent", Assert.Single(roles).Name);
        Assert.Equal(1, await scope.ServiceProvider.GetRequiredService<IMysteryCodesRepository>().CountAsync(x => x.UserId == profile.UserId));
    }

    [Fact]
    public async Task Registration_refuses_no_tenant_an_empty_field_a_wrong_code_a_known_phone_and_a_weak_password()
    {
        // Sends code 135790 to one phone. The refusals come before the one successful
        // registration, after which the same call is refused as already registered.
        await host.SendCodeAsync("13910000002", "135790");
        Assert.Equal("MCN:ParameterValueError", await McnHost.ErrorCodeAsync(await host.RegisterAsync("13910000002", "135790", tenant: null)));
        Assert.Equal("MCN:ParameterValueError", await McnHost.ErrorCodeAsync(await host.RegisterAsync("13910000002", "")));
        Assert.Equal("MCN:VerificationCodeError", await McnHost.ErrorCodeAsync(await host.RegisterAsync("13910000002", "000000")));
        // The right code on a different phone is refused too, so a code works only for the phone
        // it was sent to.
        Assert.Equal("MCN:VerificationCodeError", await McnHost.ErrorCodeAsync(await host.RegisterAsync("13910000009", "135790")));
        // A weak password is rejected with an error code carrying the Volo.Abp.Identity prefix.
        Assert.StartsWith("Volo.Abp.Identity:", await McnHost.ErrorCodeAsync(await host.RegisterAsync("13910000002", "135790", password: "short")));
        // None of the failed attempts used up the code: it still registers the phone.
        Assert.Equal(HttpStatusCode.OK, (await host.RegisterAsync("13910000002", "135790")).StatusCode);
        Assert.Equal("MCN:UserAlreadyRegister", await McnHost.ErrorCodeAsync(await host.RegisterAsync("13910000002", "135790")));
    }

    [Fact]
    public async Task Student_lists_the_teachers_by_keyword_and_page()
    {
        var student = await host.StudentAsync("13910000003");
        await host.StudentAsync("13910000004");
        await host.StudentAsync("13910000005");
        // Teachers are registered as students first, then given a display name that the keyword
        // search matches.
        await host.MakeTeacherAsync("13910000004", "Paging Zhao");
        await host.MakeTeacherAsync("13910000005", "Paging Qian");
        await host.StudentAsync("13910000013");
        // A third teacher without a name is not matched by the keyword.
        await host.MakeTeacherAsync("13910000013", null);
        // With two matches, page size 1 and page index 2 return one item, so pages count from 1; a
        // zero-based index 2 would skip past both.
        var page = await student.GetFromJsonAsync<PagedResultDto<TeacherPageResponseDto>>("/api/app/users/get-teacher-page?keyword=Paging&pageIndex=2&pageSize=1");
        Assert.Equal(2, page.TotalCount);
        Assert.Single(page.Items);
        // Zhao matches only the first teacher's name.
        var found = await student.GetFromJsonAsync<PagedResultDto<TeacherPageResponseDto>>("/api/app/users/get-teacher-page?keyword=Zhao");
        Assert.Equal("13910000004", Assert.Single(found.Items).PhoneNumber);
    }

    [Fact]
    public async Task Student_updates_the_profile_and_a_second_read_shows_every_change_and_the_inviter()
    {
        var inviter = await host.StudentAsync("13910000006");
        var inviterId = (await inviter.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId;
        string code;
        using (var scope = host.Services.CreateScope())
        {
            // The inviter's code is read straight from storage and passed when the next student
            // registers.
            code = (await scope.ServiceProvider.GetRequiredService<IMysteryCodesRepository>().FirstOrDefaultAsync(x => x.UserId == inviterId)).Code;
        }
        var student = await host.StudentAsync("13910000007", inviter: code);
        var teacher = await host.StudentAsync("13910000008");
        var teacherUser = await host.MakeTeacherAsync("13910000008", "Teacher Sun");
        var update = new UpdateStudentAppRequestDto
        {
            TeacherId = teacherUser.Id, DouYinId = "dy7", DouYinName = "Douyin Seven", UserAddress = "Beijing", UserSynopsis = "Sings", Name = "Li Lei",
            Sex = (int)Sex.Female, Avatar = "avatar.png", UserAddressInfo = new UserAddressInfo { UserName = "Li Lei", Mobile = "13910000007", Address = "Road 1" }
        };
        (await student.PutAsJsonAsync("/api/app/users/update-student-app", update)).EnsureSuccessStatusCode();
        // The same request is sent again with only the address changed. The read below shows Road
        // 2, so the second update replaces the address info.
        update.UserAddressInfo.Address = "Road 2";
        (await student.PutAsJsonAsync("/api/app/users/update-student-app", update)).EnsureSuccessStatusCode();

        var profile = await student.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student");
        Assert.Equal((teacherUser.Id, "Teacher Sun"), (profile.TeacherId.Value, profile.TeacherName));
        Assert.Equal(("dy7", "Douyin Seven", "Beijing", "Sings"), (profile.DouYinId, profile.DouYinName, profile.UserAddress, profile.UserSynopsis));
        Assert.Equal(("Li Lei", Sex.Female, "avatar.png"), (profile.UserName, profile.Sex, profile.Avatar));
        Assert.Equal(("Road 2", "13910000007"), (profile.UserAddressInfo.Address, profile.UserAddressInfo.Mobile));
        // RecommendId comes from the invitation code used at registration.
        Assert.Equal(inviterId, profile.RecommendId);

        (await student.PutAsJsonAsync("/api/app/users/update-student-app", new UpdateStudentAppRequestDto { TeacherId = teacherUser.Id, Name = "Li", DouYinId = "dy1" })).EnsureSuccessStatusCode();
        // An update that leaves Avatar out clears it, so omitted fields are written as null rather
        // than kept. The update resends the same TeacherId.
        Assert.Null((await student.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).Avatar);
    }

    [Fact]
    public async Task A_chosen_teacher_cannot_change_and_an_unknown_teacher_is_refused()
    {
        var student = await host.StudentAsync("13910000010");
        await host.StudentAsync("13910000011");
        await host.StudentAsync("13910000012");
        var first = await host.MakeTeacherAsync("13910000011", "Teacher Li");
        var second = await host.MakeTeacherAsync("13910000012", "Teacher Zhou");
        // An unknown teacher id is refused before any teacher is set.
        Assert.Equal("MCN:DataNotExists", await McnHost.ErrorCodeAsync(await student.PutAsJsonAsync("/api/app/users/update-student-app", new UpdateStudentAppRequestDto { TeacherId = Guid.NewGuid() })));
        (await student.PutAsJsonAsync("/api/app/users/update-student-app", new UpdateStudentAppRequestDto { TeacherId = first.Id })).EnsureSuccessStatusCode();
        // Once a teacher is set, choosing a different one is refused.
        Assert.Equal("MCN:StudentAlreadyHaveTeacher", await McnHost.ErrorCodeAsync(await student.PutAsJsonAsync("/api/app/users/update-student-app", new UpdateStudentAppRequestDto { TeacherId = second.Id })));
    }

    [Fact]
    public async Task Back_office_pages_reads_and_updates_a_student()
    {
        var admin = await host.StudentAsync("13910000020");
        // The admin is a registered student promoted afterwards.
        await host.MakeAdminAsync("13910000020");
        var student = await host.StudentAsync("13910000021");
        var studentId = (await student.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId;
        // A student on the back-office page gets plain HTTP 403 rather than an MCN error code.
        Assert.Equal(HttpStatusCode.Forbidden, (await student.GetAsync("/api/app/users-admin/get-student-page")).StatusCode);
        await host.StudentAsync("13910000022");
        var teacher = await host.MakeTeacherAsync("13910000022", "Teacher Wu");
        (await admin.PutAsJsonAsync($"/api/app/users-admin/update-student/{studentId}", new AdminDtos.UpdateStudentRequestDto
        {
            TeacherId = teacher.Id, DouYinId = "dy21", DouYinName = "Douyin 21", UserSynopsis = "Dances"
        })).EnsureSuccessStatusCode();

        var detail = await admin.GetFromJsonAsync<AdminDtos.StudentResponseDto>($"/api/app/users-admin/get-student/{studentId}");
        Assert.Equal(("Teacher Wu", "dy21", "Douyin 21", "Dances"), (detail.TeacherName, detail.DouYinId, detail.DouYinName, detail.UserSynopsis));
        // The keyword equals the DouYinName set by the update above, and the page finds only this
        // student.
        var page = await admin.GetFromJsonAsync<PagedResultDto<AdminDtos.StudentPageResponseDto>>("/api/app/users-admin/get-student-page?keyword=Douyin 21");
        Assert.Equal(studentId, Assert.Single(page.Items).UserId);
    }

    [Fact]
    public async Task Teacher_service_serves_teachers_only_and_their_own_students_only()
    {
        var student = await host.StudentAsync("13910000030");
        var studentId = (await student.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId;
        var teacher = await host.StudentAsync("13910000031");
        var other = await host.StudentAsync("13910000032");
        var teacherUser = await host.MakeTeacherAsync("13910000031", "Teacher Feng");
        await host.MakeTeacherAsync("13910000032", "Teacher Chen");
        (await student.PutAsJsonAsync("/api/app/users/update-student-app", new UpdateStudentAppRequestDto { TeacherId = teacherUser.Id, Avatar = "a.png" })).EnsureSuccessStatusCode();

        // Teacher Feng sees only the student who chose them.
        var page = await teacher.GetFromJsonAsync<PagedResultDto<TeacherDtos.StudentPageResponseDto>>("/api/app/users-teacher/get-student-page");
        Assert.Equal(studentId, Assert.Single(page.Items).UserId);
        Assert.Equal(studentId, (await teacher.GetFromJsonAsync<TeacherDtos.StudentResponseDto>($"/api/app/users-teacher/get-student/{studentId}")).UserId);
        // Another teacher sees an empty page and gets DataNotExists for that student, not a
        // permission error.
        Assert.Empty((await other.GetFromJsonAsync<PagedResultDto<TeacherDtos.StudentPageResponseDto>>("/api/app/users-teacher/get-student-page")).Items);
        Assert.Equal("MCN:DataNotExists", await McnHost.ErrorCodeAsync(await other.GetAsync($"/api/app/users-teacher/get-student/{studentId}")));
        // A plain student on the teacher route gets PermissionExceeded, unlike the 403 from the
        // back-office route.
        Assert.Equal("MCN:PermissionExceeded", await McnHost.ErrorCodeAsync(await student.GetAsync("/api/app/users-teacher/get-student-page")));
    }
}
