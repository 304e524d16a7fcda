/*
 * End-to-end tests of the plan feature, run over HTTP against the test host. The back office
 * builds albums of plans, items and exams, then assigns them to students. Admin, teacher and
 * student views of that data are checked, along with the in-use rule and the cascading deletes.
 * All tests in the class share one McnHost, and so one SQLite file, through the class fixture. For
 * that reason each test registers users under its own phone prefix and works on a freshly created
 * album or channel. Some results are checked by reading repositories directly in a service scope
 * rather than through the routes.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Enums;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.MCN.Plan.Admin.Dtos;
using QuaviNia.XTime.MCN.User.App.Dtos;
using Volo.Abp.Application.Dtos;
using TeacherDtos = QuaviNia.XTime.MCN.Plan.Teacher.Dtos;

namespace QuaviNia.XTime.MCN.Tests;

public class PlanTests(McnHost host) : IClassFixture<McnHost>
{
    /// <summary>
    /// Registers two students, phone+"0" and phone+"1", and returns the first one's client as
    /// Admin, the second one's client, and the second one's user id.
    /// </summary>
    private async Task<(HttpClient Admin, HttpClient Student, Guid StudentId)> UsersAsync(string phone)
    {
        // The Admin client is an ordinary signed-in student: no role is added here, yet the admin
        // and teacher routes used below succeed with it.
        var admin = await host.StudentAsync(phone + "0");
        var student = await host.StudentAsync(phone + "1");
        // The student's id is read back from the student's own profile route, so it is the id the
        // server itself assigned.
        return (admin, student, (await student.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId);
    }

    /// <summary>
    /// Reads the student's UserPlans rows straight from the repository, in a scope of its own, with
    /// no route involved.
    /// </summary>
    private async Task<List<UserPlans>> UserPlansAsync(Guid studentId)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IUserPlansRepository>().GetListAsync(x => x.UserId == studentId);
    }

    [Fact]
    public async Task Teacher_lists_a_channels_enabled_albums_by_keyword_highest_sort_first()
    {
        var (teacher, _, _) = await UsersAsync("1392000000");
        // A new channel id keeps albums made by other tests in the shared database out of these
        // results.
        var channel = Guid.NewGuid();
        await host.AddAlbumAsync(channel, "Singing 1", sort: 1);
        await host.AddAlbumAsync(channel, "Singing 2", sort: 2);
        await host.AddAlbumAsync(channel, "Singing off", Status.Disable, sort: 3);
        await host.AddAlbumAsync(channel, "Dancing", sort: 4);
        await host.AddAlbumAsync(Guid.NewGuid(), "Singing elsewhere");
        // Four albums in this channel and one in another; of those matching "Singing", the
        // disabled one and the other channel's one drop out. The remaining two come back with sort
        // 2 before sort 1.
        var page = await teacher.GetFromJsonAsync<PagedResultDto<TeacherDtos.PlanAlbumsPageResponseDto>>($"/api/app/plan-albums-teacher/get-page?channelId={channel}&keyword=Singing");
        Assert.Equal(["Singing 2", "Singing 1"], page.Items.Select(x => x.Title));
        // The service variant of the route wraps the page in ResponseData. With no keyword and
        // pageSize=1 it gives the first of all enabled albums in the channel.
        var response = await teacher.GetFromJsonAsync<ResponseData<PagedResultDto<TeacherDtos.PlanAlbumsPageResponseDto>>>($"/api/app/plan-albums-teacher-service/get-page?channelId={channel}&pageSize=1");
        Assert.Equal(ResponseStatus.Success, response.Status);
        // The three enabled albums have sorts 1, 2 and 4, so TotalCount is 3 and the single item
        // is the sort-4 "Dancing".
        Assert.Equal((3, "Dancing"), (response.Data.TotalCount, Assert.Single(response.Data.Items).Title));
    }

    [Fact]
    public async Task Admin_creates_reads_pages_updates_and_sets_the_status_of_plans_and_items()
    {
        var (admin, _, _) = await UsersAsync("1392000001");
        var album = await host.CreateAlbumAsync(admin);
        var plan = album.Plans[0];
        (await admin.PutAsJsonAsync($"/api/app/plans-admin/update/{plan.Id}", new PlansUpdateDto { Title = "Warm up", Year = 2026, Status = Status.Enable, Sort = 20 })).EnsureSuccessStatusCode();
        (await admin.PutAsync($"/api/app/plans-admin/update-status/{plan.Id}?status={(int)Status.Disable}", null)).EnsureSuccessStatusCode();
        // Update and then update-status are applied in turn, and the read shows both took effect.
        var read = await admin.GetFromJsonAsync<PlansDto>($"/api/app/plans-admin/get/{plan.Id}");
        Assert.Equal(("Warm up", 2026, Status.Disable, album.Id), (read.Title, read.Year, read.Status, read.AlbumId));
        // The plan was just disabled, yet the admin page still lists it for the keyword "Warm".
        var plans = await admin.GetFromJsonAsync<PagedResultDto<PlansPageResponseDto>>($"/api/app/plans-admin/get-page?albumId={album.Id}&keyword=Warm");
        Assert.Equal(plan.Id, Assert.Single(plans.Items).Id);

        var course = album.Courses[0];
        Assert.Equal("Lesson 1", (await admin.GetFromJsonAsync<PlanItemsDto>($"/api/app/plan-items-admin/get/{course.Id}")).Content);
        (await admin.PutAsJsonAsync($"/api/app/plan-items-admin/update/{course.Id}", new PlanItemsUpdateDto { Title = "Breathing", Content = "Breathe", Status = Status.Enable, Sort = 2 })).EnsureSuccessStatusCode();
        (await admin.PutAsync($"/api/app/plan-items-admin/update-status/{course.Id}?status={(int)Status.Disable}", null)).EnsureSuccessStatusCode();
        var item = await admin.GetFromJsonAsync<PlanItemsDto>($"/api/app/plan-items-admin/get/{course.Id}");
        // The item was created with only a PlanId, but it reads back with the album's id as well.
        Assert.Equal(("Breathing", "Breathe", Status.Disable, album.Id), (item.Title, item.Content, item.Status, item.AlbumId));
        // The keyword "Breath" matches the new title "Breathing".
        var items = await admin.GetFromJsonAsync<PagedResultDto<PlanItemsPageResponseDto>>($"/api/app/plan-items-admin/get-page?planId={plan.Id}&keyword=Breath");
        Assert.Equal(course.Id, Assert.Single(items.Items).Id);
    }

    [Fact]
    public async Task Admin_sets_an_items_exam_and_reads_it_back_highest_sort_first()
    {
        var (admin, student, studentId) = await UsersAsync("1392000002");
        var album = await host.CreateAlbumAsync(admin, planCount: 1);
        var exam = album.Exams[0];
        // CreateAlbumAsync set QualifiedScore 6, and the exam reads back tied to its exam item.
        Assert.Equal((album.ExamItems[0].Id, 6m), (exam.PlanItemId, exam.QualifiedScore));
        // Q1 was sent with Sort 2 and Q2 with Sort 1, so questions come back highest sort first.
        Assert.Equal(["Q1", "Q2"], exam.Questions.Select(x => x.Title));
        // Options get Sort = option count − index, so A, B, C carry 3, 2, 1 and return in the
        // order they were given.
        Assert.Equal(["A", "B", "C"], exam.Questions[0].Items.Select(x => x.Title));
        Assert.Equal([true, true, false], exam.Questions[0].Items.Select(x => x.IsAnswer));

        (await admin.PutAsJsonAsync($"/api/app/exams-admin/update?itemId={album.ExamItems[0].Id}", new ExamsCreateDto
        {
            Title = "Final", QualifiedScore = 1, Status = Status.Enable, Questions = [new ExamsDtoQuestion { Title = "Only", Status = Status.Enable, Items = [new ExamsDtoQuestionItem { Title = "Yes", IsAnswer = true }] }]
        })).EnsureSuccessStatusCode();
        var replaced = await admin.GetFromJsonAsync<ExamsDto>($"/api/app/exams-admin/get?itemId={album.ExamItems[0].Id}");
        // A second update replaces the title, questions and options but keeps the exam's id.
        Assert.Equal((exam.Id, "Final", "Only", "Yes"), (replaced.Id, replaced.Title, Assert.Single(replaced.Questions).Title, Assert.Single(replaced.Questions[0].Items).Title));
        // Asking for the exam of a course item, which has none, is refused with MCN:DataNotExists.
        Assert.Equal("MCN:DataNotExists", await McnHost.ErrorCodeAsync(await admin.GetAsync($"/api/app/exams-admin/get?itemId={album.Courses[0].Id}")));

        // A question with no options yet is still part of the exam.
        (await admin.PutAsJsonAsync($"/api/app/exams-admin/update?itemId={album.ExamItems[0].Id}", new ExamsCreateDto
        {
            Title = "Open", Status = Status.Enable, Questions = [new ExamsDtoQuestion { Title = "Say", Status = Status.Enable, Items = [] }]
        })).EnsureSuccessStatusCode();
        var open = await admin.GetFromJsonAsync<ExamsDto>($"/api/app/exams-admin/get?itemId={album.ExamItems[0].Id}");
        // A question saved with an empty option list reads back with Items null, not an empty
        // list.
        Assert.Equal(("Say", null), (Assert.Single(open.Questions).Title, open.Questions[0].Items));
        (await admin.PostAsJsonAsync("/api/app/user-plan-albums-admin/insert", new UserPlanAlbumsCreateRequestDto { UserId = studentId, AlbumIds = [album.Id] })).EnsureSuccessStatusCode();
        // The album is assigned only after the exam edits, because once a student holds it, exam
        // updates are refused with MCN:InUse.
        var query = $"userId={studentId}&id={album.ExamItems[0].Id}";
        // The admin and teacher routes take the same userId and id query and return the same
        // shape, each holding the option-less question.
        foreach (var route in new[] { "user-plans-admin", "user-plans-teacher" })
        {
            var info = await admin.GetFromJsonAsync<TeacherDtos.UserPlanItemInfoTeacherResponseDto>($"/api/app/{route}/get-user-plan-item-info?{query}");
            Assert.Equal("Say", Assert.Single(Assert.Single(info.Exams).ExamQuestions).Title);
        }
        // The teacher service route returns the same info wrapped in ResponseData.
        var teacherService = await admin.GetFromJsonAsync<ResponseData<TeacherDtos.UserPlanItemInfoTeacherResponseDto>>($"/api/app/user-plan-teacher-service/get-user-plan-item-info?{query}");
        Assert.Equal("Say", Assert.Single(Assert.Single(teacherService.Data.Exams).ExamQuestions).Title);
        // The student's own two routes need no userId. The first wraps the result in ResponseData;
        // the second puts the exam under Exam rather than Exams.
        var own = await student.GetFromJsonAsync<ResponseData<Plan.App.Dtos.UserPlanItemInfoResponseDto>>($"/api/app/user-plan/get-user-plan-item-info?id={album.ExamItems[0].Id}");
        Assert.Equal("Say", Assert.Single(Assert.Single(own.Data.Exams).ExamQuestions).Title);
        var item = await student.GetFromJsonAsync<Plan.App.Dtos.UserPlanItemInfoResponseDto>($"/api/app/user-plan-items/get-user-plan-item-info/{album.ExamItems[0].Id}");
        Assert.Equal("Say", Assert.Single(item.Exam.ExamQuestions).Title);
    }

    [Fact]
    public async Task Assigning_an_album_gives_the_student_its_plans_and_items_first_ones_active_and_skips_a_second_assignment()
    {
        var (admin, _, studentId) = await UsersAsync("1392000003");
        var album = await host.CreateAlbumAsync(admin);
        // An album id that matches no album sits in the list next to the real one, and the call
        // still succeeds.
        var missing = Guid.NewGuid();
        (await admin.PostAsJsonAsync("/api/app/user-plan-albums-admin/insert", new UserPlanAlbumsCreateRequestDto { UserId = studentId, AlbumIds = [missing, album.Id] })).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync("/api/app/user-plan-albums-teacher/insert", new TeacherDtos.UserPlanAlbumsCreateRequestDto { UserId = studentId, AlbumIds = [album.Id] })).EnsureSuccessStatusCode();
        var response = await admin.PostAsync<ResponseData<TeacherDtos.UserPlanAlbumsCreateResponseDto>>("/api/app/user-plan-albums-teacher-service/insert", new TeacherDtos.UserPlanAlbumsCreateRequestDto { UserId = studentId, AlbumIds = [album.Id] });
        // The third assignment of the same album is reported with a message naming the album's id.
        Assert.Contains(album.Id.ToString(), response.Message);

        var plans = await UserPlansAsync(studentId);
        // Three assignments still leave exactly two UserPlans. The plan studied first (Sort 20) is
        // Active and the Sort 10 plan is NotActive.
        Assert.Equal([UserPlanStatus.Active, UserPlanStatus.NotActive], plans.OrderByDescending(x => x.Sort).Select(x => x.Status));
        using var scope = host.Services.CreateScope();
        var items = await scope.ServiceProvider.GetRequiredService<IUserPlanItemsRepository>().GetListAsync(x => x.UserId == studentId);
        // Two plans of two items each give four UserPlanItems, so the repeated assignments added
        // none.
        Assert.Equal(4, items.Count);
        // Within the first plan the course (Sort 2) comes before the exam (Sort 1), so the course
        // is the one active item.
        Assert.Equal(album.Courses[0].Id, Assert.Single(items, x => x.Status == UserPlanStatus.Active).ItemId);

        var other = await host.StudentAsync("13920000032");
        var otherId = (await other.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId;
        // For a student who does not yet hold the album, the service insert reports Result true
        // and creates the album's two plans.
        var assigned = await admin.PostAsync<ResponseData<TeacherDtos.UserPlanAlbumsCreateResponseDto>>("/api/app/user-plan-albums-teacher-service/insert", new TeacherDtos.UserPlanAlbumsCreateRequestDto { UserId = otherId, AlbumIds = [album.Id] });
        Assert.True(assigned.Data.Result);
        Assert.Equal(2, (await UserPlansAsync(otherId)).Count);
    }

    [Fact]
    public async Task Admin_and_teacher_view_a_students_album_plan_with_the_finished_and_unfinished_filters()
    {
        var (admin, _, studentId) = await UsersAsync("1392000004");
        var album = await host.CreateAlbumAsync(admin);
        // The classmate holds the same album, so the single-plan results below also show that
        // other users' rows are left out.
        var classmateId = (await (await host.StudentAsync("13920000042")).GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId;
        foreach (var userId in new[] { studentId, classmateId })
        {
            await admin.PostAsync<ResponseData<TeacherDtos.UserPlanAlbumsCreateResponseDto>>("/api/app/user-plan-albums-teacher-service/insert", new TeacherDtos.UserPlanAlbumsCreateRequestDto { UserId = userId, AlbumIds = [album.Id] });
        }
        Guid userPlanAlbumId;
        using (var scope = host.Services.CreateScope())
        {
            // The student's second plan is marked Finish directly in the repository; no route is
            // used for this.
            userPlanAlbumId = (await scope.ServiceProvider.GetRequiredService<IUserPlanAlbumsRepository>().FirstOrDefaultAsync(x => x.UserId == studentId)).Id;
            var plan = await scope.ServiceProvider.GetRequiredService<IUserPlansRepository>().FirstOrDefaultAsync(x => x.UserId == studentId && x.PlanId == album.Plans[1].Id);
            plan.Status = UserPlanStatus.Finish;
            await scope.ServiceProvider.GetRequiredService<IUserPlansRepository>().UpdateAsync(plan, autoSave: true);
        }

        // The UnFinshed filter keeps only the still-active first plan. Its items come course then
        // exam, with the course Active and the exam NotActive.
        var unfinished = await admin.GetFromJsonAsync<UserPlanResponseDto>($"/api/app/user-plan-albums-admin/get-user-plan/{userPlanAlbumId}?status={(int)UserPlanStatus.UnFinshed}");
        var plan1 = Assert.Single(unfinished.UserPlans);
        Assert.Equal((album.Plans[0].Id, UserPlanStatus.Active), (plan1.Id, plan1.Status));
        Assert.Equal([album.Courses[0].Id, album.ExamItems[0].Id], plan1.Items.Select(x => x.Id));
        Assert.Equal([UserPlanStatus.Active, UserPlanStatus.NotActive], plan1.Items.Select(x => x.Status));
        var finished = await admin.GetFromJsonAsync<UserPlanResponseDto>($"/api/app/user-plan-albums-admin/get-user-plan/{userPlanAlbumId}?status={(int)UserPlanStatus.Finish}");
        Assert.Equal(album.Plans[1].Id, Assert.Single(finished.UserPlans).Id);
        // With no status given, the result equals the Finish filter's: only the finished plan.
        var byDefault = await admin.GetFromJsonAsync<UserPlanResponseDto>($"/api/app/user-plan-albums-admin/get-user-plan/{userPlanAlbumId}");
        Assert.Equal(album.Plans[1].Id, Assert.Single(byDefault.UserPlans).Id);

        // The teacher view is keyed by album id and userId. It lists both plans whatever their
        // status, with the finished second plan first, and each plan has both items.
        var teacherView = await admin.GetFromJsonAsync<Plan.Dtos.Teacher.UserPlanResponseDto>($"/api/app/user-plan-albums-teacher/get-user-plan/{album.Id}?userId={studentId}");
        Assert.Equal((album.Id, "Album"), (teacherView.AlbumId, teacherView.PlanAlbum.Title));
        Assert.Equal([album.Plans[1].Id, album.Plans[0].Id], teacherView.Plans.Select(x => x.Id));
        Assert.All(teacherView.Plans, x => Assert.Equal(2, x.Items.Count));
    }

    [Fact]
    public async Task Plan_item_and_exam_edits_are_refused_in_use_once_a_student_has_the_album()
    {
        var (admin, _, studentId) = await UsersAsync("1392000005");
        var album = await host.CreateAlbumAsync(admin, planCount: 1);
        (await admin.PostAsJsonAsync("/api/app/user-plan-albums-admin/insert", new UserPlanAlbumsCreateRequestDto { UserId = studentId, AlbumIds = [album.Id] })).EnsureSuccessStatusCode();
        // Once a student holds the album, deleting the plan or its course is refused with
        // MCN:InUse.
        Assert.Equal("MCN:InUse", await McnHost.ErrorCodeAsync(await admin.DeleteAsync($"/api/app/plans-admin/delete/{album.Plans[0].Id}")));
        Assert.Equal("MCN:InUse", await McnHost.ErrorCodeAsync(await admin.DeleteAsync($"/api/app/plan-items-admin/delete/{album.Courses[0].Id}")));
        // The exam update is refused too, and the read below shows the exam still has its original
        // title and two questions.
        Assert.Equal("MCN:InUse", await McnHost.ErrorCodeAsync(await admin.PutAsJsonAsync($"/api/app/exams-admin/update?itemId={album.ExamItems[0].Id}", new ExamsCreateDto { Title = "Changed", Status = Status.Enable })));
        var exam = await admin.GetFromJsonAsync<ExamsDto>($"/api/app/exams-admin/get?itemId={album.ExamItems[0].Id}");
        Assert.Equal(("Exam 1", 2), (exam.Title, exam.Questions.Count));
        // The plan is still readable, so the refused delete removed nothing.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/app/plans-admin/get/{album.Plans[0].Id}")).StatusCode);
    }

    [Fact]
    public async Task Deleting_a_plan_or_an_item_removes_its_items_exams_questions_and_options()
    {
        var (admin, _, _) = await UsersAsync("1392000006");
        // The second plan's exam item is deleted on its own, then the whole first plan. Between
        // them this removes both exams.
        var album = await host.CreateAlbumAsync(admin);
        (await admin.DeleteAsync($"/api/app/plan-items-admin/delete/{album.ExamItems[1].Id}")).EnsureSuccessStatusCode();
        (await admin.DeleteAsync($"/api/app/plans-admin/delete/{album.Plans[0].Id}")).EnsureSuccessStatusCode();
        using var scope = host.Services.CreateScope();
        var services = scope.ServiceProvider;
        // The exam ids are listed before querying, so the repository queries can test membership
        // with Contains.
        var examIds = album.Exams.Select(x => x.Id).ToList();
        Assert.Equal(0, await services.GetRequiredService<IExamsRepository>().CountAsync(x => examIds.Contains(x.Id)));
        Assert.Equal(0, await services.GetRequiredService<IExamQuestionsRepository>().CountAsync(x => examIds.Contains(x.ExamId)));
        // Questions and options are matched by ExamId, so none remain for either removed exam.
        Assert.Equal(0, await services.GetRequiredService<IExamQuestionItemsRepository>().CountAsync(x => examIds.Contains(x.ExamId)));
        // The album keeps only the second plan and its course.
        Assert.Equal([album.Courses[1].Id], (await services.GetRequiredService<IPlanItemsRepository>().GetListAsync(x => x.AlbumId == album.Id)).Select(x => x.Id));
        Assert.Equal([album.Plans[1].Id], (await services.GetRequiredService<IPlansRepository>().GetListAsync(x => x.AlbumId == album.Id)).Select(x => x.Id));
    }
}
