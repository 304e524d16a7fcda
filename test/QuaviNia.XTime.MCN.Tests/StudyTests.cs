/*
 * Drives the study flow over HTTP against a shared McnHost. Each test signs up a student and a
 * second client, has that second client assign a two-plan album through the admin insert route,
 * and then acts as the student, teacher or back office. It checks either the JSON replies or the
 * stored rows. StudyingAsync sets up that pair of clients. ProgressAsync reads the student's
 * album, plans and items straight from the repositories in a fresh DI scope, so assertions see
 * what the routes wrote. Each test passes its own phone prefix because the class fixture shares
 * one host, and everything it stores, across every test in the class.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Plan;
using ExamsDto = QuaviNia.XTime.MCN.Plan.Admin.Dtos.ExamsDto;
using UserPlanAlbumsCreateRequestDto = QuaviNia.XTime.MCN.Plan.Admin.Dtos.UserPlanAlbumsCreateRequestDto;
using QuaviNia.XTime.MCN.Plan.App.Dtos;
using QuaviNia.XTime.MCN.User.App.Dtos;
using Volo.Abp.Application.Dtos;
using TeacherDtos = QuaviNia.XTime.MCN.Plan.Teacher.Dtos;

namespace QuaviNia.XTime.MCN.Tests;

/// <summary>
/// The host arrives through the primary constructor. IClassFixture makes xUnit build one McnHost
/// for the whole class, so users and albums made in one test stay visible to the others.
/// </summary>
public class StudyTests(McnHost host) : IClassFixture<McnHost>
{
    /// <summary>
    /// Bundles what StudyingAsync sets up: the assigning client, the student's client, the
    /// student's user id read back from the profile route, and the album whose Plans, Courses,
    /// ExamItems and Exams the tests index by position.
    /// </summary>
    private record Studying(HttpClient Admin, HttpClient Student, Guid StudentId, Album Album);

    /// <summary>A student with a two-plan album assigned by the back office.</summary>
    private async Task<Studying> StudyingAsync(string phone)
    {
        // Both clients come from the same registration helper. The prefix plus a 0 or 1 suffix
        // gives the pair distinct 11-digit numbers, and tests that need a classmate add suffix 2.
        var admin = await host.StudentAsync(phone + "0");
        var student = await host.StudentAsync(phone + "1");
        // The user id is known only after sign-up, so it is read from the student's own profile
        // before the album can be assigned to it.
        var studentId = (await student.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId;
        // The tests below rely on this album holding two plans, each with a course followed by an
        // exam item.
        var album = await host.CreateAlbumAsync(admin);
        (await admin.PostAsJsonAsync("/api/app/user-plan-albums-admin/insert", new UserPlanAlbumsCreateRequestDto { UserId = studentId, AlbumIds = [album.Id] })).EnsureSuccessStatusCode();
        return new Studying(admin, student, studentId, album);
    }

    /// <summary>
    /// Reads progress from storage rather than through the routes. Plans are sorted by Sort
    /// descending, and the tests treat plans[0] as the plan that unlocks first and plans[1] as the
    /// one after it. Items come back in repository order, so callers look them up by ItemId.
    /// </summary>
    private async Task<(UserPlanAlbums Album, List<UserPlans> Plans, List<UserPlanItems> Items)> ProgressAsync(Guid studentId)
    {
        // A new scope per call resolves its own repositories, and the scope is disposed when the
        // method returns.
        using var scope = host.Services.CreateScope();
        var services = scope.ServiceProvider;
        // Single throws unless the student holds exactly one album assignment.
        return ((await services.GetRequiredService<IUserPlanAlbumsRepository>().GetListAsync(x => x.UserId == studentId)).Single(),
            (await services.GetRequiredService<IUserPlansRepository>().GetListAsync(x => x.UserId == studentId)).OrderByDescending(x => x.Sort).ToList(),
            await services.GetRequiredService<IUserPlanItemsRepository>().GetListAsync(x => x.UserId == studentId));
    }

    /// <summary>
    /// Marks an item finished through the user-plan-items route, sending only the item id. The
    /// response is returned unchecked, so tests can assert either success or an error code.
    /// </summary>
    private static Task<HttpResponseMessage> FinishCourseAsync(HttpClient student, Guid itemId)
    {
        return student.PutAsJsonAsync("/api/app/user-plan-items/update-user-plan-item-status", new UserPlanItemStatusUpdateRequestDto { Id = itemId });
    }

    /// <summary>
    /// Submits one exam answer: each option string goes through exam.Option to build the selected
    /// items, and passing no options sends an empty list.
    /// </summary>
    private static Task<HttpResponseMessage> AnswerAsync(HttpClient student, ExamsDto exam, params string[] options)
    {
        return student.PostAsJsonAsync("/api/app/user-exam-histories/insert", new ExamAnswerRequestDto { ExamId = exam.Id, QuestionItems = options.Select(exam.Option).ToList() });
    }

    [Fact]
    public async Task Student_pages_own_albums_by_status_and_keyword_and_reads_an_albums_plans_with_own_items()
    {
        // The same album is also assigned to a classmate, so the single page item below shows that
        // the student sees only their own assignment.
        var s = await StudyingAsync("1393000000");
        var classmate = await host.StudentAsync("13930000002");
        var classmateId = (await classmate.GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId;
        (await s.Admin.PostAsJsonAsync("/api/app/user-plan-albums-admin/insert", new UserPlanAlbumsCreateRequestDto { UserId = classmateId, AlbumIds = [s.Album.Id] })).EnsureSuccessStatusCode();

        // Nothing has been started yet, so the album is NotActive. Filtering on Finish on the next
        // line therefore returns nothing.
        var page = await s.Student.GetFromJsonAsync<PagedResultDto<UserPlanAlbumsPageResponseDto>>($"/api/app/user-plan-albums/get-page?status={(int)UserPlanStatus.NotActive}&keyword=Alb");
        Assert.Equal(s.Album.Id, Assert.Single(page.Items).Id);
        Assert.Empty((await s.Student.GetFromJsonAsync<PagedResultDto<UserPlanAlbumsPageResponseDto>>($"/api/app/user-plan-albums/get-page?status={(int)UserPlanStatus.Finish}")).Items);

        var plans = await s.Student.GetFromJsonAsync<PlanAlbumsDto>($"/api/app/user-plan-albums/get-user-plan/{s.Album.Id}");
        Assert.Equal(s.StudentId, plans.UserPlanAlbum.UserId);
        Assert.Equal(s.Album.Plans.Select(x => x.Id), plans.Plans.Select(x => x.Id));
        // Within the first plan the course comes before the exam item. Only the course starts
        // Active; the exam stays NotActive until the course is finished.
        Assert.Equal([s.Album.Courses[0].Id, s.Album.ExamItems[0].Id], plans.Plans[0].Items.Select(x => x.Id));
        Assert.Equal([UserPlanStatus.Active, UserPlanStatus.NotActive], plans.Plans[0].Items.Select(x => x.Status));
    }

    [Fact]
    public async Task Student_reads_the_plans_in_progress_the_album_plan_and_an_items_information()
    {
        var s = await StudyingAsync("1393000001");
        // Without a status filter, both EBook plans count as in progress. With Active, only the
        // first plan does, holding its two items, and the VIDEO type matches none.
        var all = await s.Student.GetFromJsonAsync<ResponseData<List<UserTodayPlanResponseDto>>>($"/api/app/user-plan/get-user-in-progress-plan?type={(int)PlanType.EBook}");
        Assert.Equal(2, all.Data.Count);
        var active = await s.Student.GetFromJsonAsync<ResponseData<List<UserTodayPlanResponseDto>>>($"/api/app/user-plan/get-user-in-progress-plan?type={(int)PlanType.EBook}&status={(int)UserPlanStatus.Active}");
        var plan = Assert.Single(active.Data);
        Assert.Equal((s.Album.Id, s.Album.Plans[0].Id, 2), (plan.PlanAlbum.Id, plan.Plan.Id, plan.PlanItems.Count));
        Assert.Empty((await s.Student.GetFromJsonAsync<ResponseData<List<UserTodayPlanResponseDto>>>($"/api/app/user-plan/get-user-in-progress-plan?type={(int)PlanType.VIDEO}")).Data);

        var albumPlan = await s.Student.GetFromJsonAsync<ResponseData<UserPlanResponseDto>>($"/api/app/user-plan/get-user-plan?albumId={s.Album.Id}");
        Assert.True(albumPlan.Data.IsStudy);
        // Each of the two plans carries its course and its exam item.
        Assert.Equal([2, 2], albumPlan.Data.UserPlan.Select(x => x.UserPlanItems.Count));

        var exam = await s.Student.GetFromJsonAsync<ResponseData<UserPlanItemInfoResponseDto>>($"/api/app/user-plan/get-user-plan-item-info?id={s.Album.ExamItems[0].Id}");
        Assert.True(exam.Data.IsExam);
        // The exam item exposes one exam whose two questions hold two and three options, in the
        // order this route returns them.
        Assert.Equal([2, 3], Assert.Single(exam.Data.Exams).ExamQuestions.Select(x => x.ExamQuestionItems.Count));
        var course = await s.Student.GetFromJsonAsync<ResponseData<UserPlanItemInfoResponseDto>>($"/api/app/user-plan/get-user-plan-item-info?id={s.Album.Courses[0].Id}");
        Assert.Equal((false, "Lesson 1"), (course.Data.IsExam, Assert.Single(course.Data.UserPlanItemInfos).Content));
        // An unknown item id is reported as Fail in the body. GetFromJsonAsync throws on a
        // non-success HTTP status, so the route still answers with success.
        Assert.Equal(ResponseStatus.Fail, (await s.Student.GetFromJsonAsync<ResponseData<UserPlanItemInfoResponseDto>>($"/api/app/user-plan/get-user-plan-item-info?id={Guid.NewGuid()}")).Status);
    }

    [Fact]
    public async Task Finishing_items_through_the_plan_service_sets_the_plan_and_album_percents()
    {
        var s = await StudyingAsync("1393000002");
        // Finishes an item through the user-plan route with CompletePercent 100 and ViewDuration
        // 42, and asserts the reply's Result flag before returning.
        async Task FinishAsync(Guid itemId) => Assert.True((await (await s.Student.PutAsJsonAsync("/api/app/user-plan/update-user-plan-item-status", new UserPlanItemStatusUpdateRequestDto
        {
            Id = itemId, CompletePercent = 100, ViewDuration = 42
        })).Content.ReadFromJsonAsync<ResponseData<UserPlanItemStatusUpdateResponseDto>>()).Data.Result);

        await FinishAsync(s.Album.Courses[0].Id);
        var (album, plans, items) = await ProgressAsync(s.StudentId);
        // One of the first plan's two items is finished: 1 of 2 gives 50 on this route, and the
        // plan stays Active.
        Assert.Equal((UserPlanStatus.Active, 50m), (plans[0].Status, plans[0].CompletePercent));
        Assert.Equal((UserPlanStatus.Finish, 100m, 42m), items.Where(x => x.ItemId == s.Album.Courses[0].Id).Select(x => (x.Status, x.CompletePercent, x.ViewDuration)).Single());
        // Finishing an item again counts it once.
        await FinishAsync(s.Album.Courses[0].Id);
        // Had the repeat been counted, the plan would read 100; it stays at 50.
        Assert.Equal(50m, (await ProgressAsync(s.StudentId)).Plans[0].CompletePercent);

        // The plan's last item, finished twice: the finished plan counts once in the album.
        await FinishAsync(s.Album.ExamItems[0].Id);
        await FinishAsync(s.Album.ExamItems[0].Id);
        (album, plans, _) = await ProgressAsync(s.StudentId);
        Assert.Equal((UserPlanStatus.Finish, 100m), (plans[0].Status, plans[0].CompletePercent));
        // One of two plans finished gives the album 50, where a double count of the finished plan
        // would give 100. The album's own status stays NotActive.
        Assert.Equal((UserPlanStatus.NotActive, 50m), (album.Status, album.CompletePercent));
    }

    [Fact]
    public async Task Item_information_shows_the_content_and_the_exam_with_the_latest_history()
    {
        var s = await StudyingAsync("1393000003");
        var course = await s.Student.GetFromJsonAsync<UserPlanItemInfoResponseDto>($"/api/app/user-plan-items/get-user-plan-item-info/{s.Album.Courses[0].Id}");
        // Before any progress the course item is Active, and as a course it has no exam attached.
        Assert.Equal(("Course 1", "Lesson 1", UserPlanStatus.Active, (ExamDto)null), (course.Title, course.Info.Content, course.Status, course.Exam));

        (await FinishCourseAsync(s.Student, s.Album.Courses[0].Id)).EnsureSuccessStatusCode();
        // The course is finished first because answering its exam earlier is refused with
        // StatusError. A single option is enough to produce a history whose id is compared below.
        var history = await (await AnswerAsync(s.Student, s.Album.Exams[0], "X")).Content.ReadFromJsonAsync<ExamAnswerResponseDto>();
        var exam = (await s.Student.GetFromJsonAsync<UserPlanItemInfoResponseDto>($"/api/app/user-plan-items/get-user-plan-item-info/{s.Album.ExamItems[0].Id}")).Exam;
        // The exam item's information points at the history just written as the latest one.
        Assert.Equal((s.Album.Exams[0].Id, history.HistoryId), (exam.Id, exam.LatestHistoryId));
        Assert.Equal(["Q1", "Q2"], exam.ExamQuestions.Select(x => x.Title));
        Assert.Equal(["A", "B", "C"], exam.ExamQuestions[0].ExamQuestionItems.Select(x => x.Title));
    }

    [Fact]
    public async Task Finishing_the_active_items_unlocks_the_next_item_then_the_next_plan_with_the_percents()
    {
        var s = await StudyingAsync("1393000004");
        (await FinishCourseAsync(s.Student, s.Album.Courses[0].Id)).EnsureSuccessStatusCode();
        var (album, plans, items) = await ProgressAsync(s.StudentId);
        UserPlanStatus StatusOf(Guid itemId) => items.Single(x => x.ItemId == itemId).Status;
        // This route stores the half-finished plan as the fraction 0.5, while the plan service
        // route in the percent test stores 50 for the same progress.
        Assert.Equal((UserPlanStatus.Active, 0.5m), (plans[0].Status, plans[0].CompletePercent));
        Assert.Equal((UserPlanStatus.Finish, UserPlanStatus.Active), (StatusOf(s.Album.Courses[0].Id), StatusOf(s.Album.ExamItems[0].Id)));

        // A, B and X reach the qualified score, and the pass finishes the exam item and with it
        // the first plan.
        Assert.Equal(ExamAnswerStatus.Pass, (await (await AnswerAsync(s.Student, s.Album.Exams[0], "A", "B", "X")).Content.ReadFromJsonAsync<ExamAnswerResponseDto>()).Status);
        (album, plans, items) = await ProgressAsync(s.StudentId);
        Assert.Equal((UserPlanStatus.Finish, 1m), (plans[0].Status, plans[0].CompletePercent));
        // Passing unlocks the next plan: it becomes Active with a start time. Its course opens
        // while its exam item stays locked, mirroring the first plan.
        Assert.Equal(UserPlanStatus.Active, plans[1].Status);
        Assert.NotNull(plans[1].StartDateTime);
        Assert.Equal((UserPlanStatus.Active, UserPlanStatus.NotActive), (StatusOf(s.Album.Courses[1].Id), StatusOf(s.Album.ExamItems[1].Id)));
        // One of two plans done gives the album 0.5 on this route, and the album status is still
        // NotActive.
        Assert.Equal((UserPlanStatus.NotActive, 0.5m), (album.Status, album.CompletePercent));

        (await FinishCourseAsync(s.Student, s.Album.Courses[1].Id)).EnsureSuccessStatusCode();
        // This answer's status is not checked; the album reading Finish at 1 afterwards shows that
        // the second exam passed.
        await AnswerAsync(s.Student, s.Album.Exams[1], "A", "B");
        (album, plans, _) = await ProgressAsync(s.StudentId);
        Assert.Equal((UserPlanStatus.Finish, 1m), (album.Status, album.CompletePercent));
        Assert.All(plans, x => Assert.Equal(UserPlanStatus.Finish, x.Status));
    }

    [Fact]
    public async Task A_question_scores_only_with_exactly_its_right_options_and_only_a_qualified_score_passes()
    {
        var s = await StudyingAsync("1393000005");
        (await FinishCourseAsync(s.Student, s.Album.Courses[0].Id)).EnsureSuccessStatusCode();
        // Each call records a new history for the first exam. The course is finished just above
        // because the exam is locked until then.
        async Task<ExamAnswerResponseDto> ScoreAsync(params string[] options) => await (await AnswerAsync(s.Student, s.Album.Exams[0], options)).Content.ReadFromJsonAsync<ExamAnswerResponseDto>();

        var missing = await ScoreAsync("A", "X");
        // By the asserted totals, A without B leaves the A/B question at zero while X still earns
        // 4. That is short of the qualified 6, so the status is Finish rather than Pass.
        Assert.Equal((4m, 6m, ExamAnswerStatus.Finish), (missing.Score, missing.QualifiedScore, missing.Status));
        var wrongExtra = await ScoreAsync("A", "B", "C", "Y");
        // Adding C to the right pair and choosing Y scores 0, so an extra option voids a question
        // just as a missing one does.
        Assert.Equal((0m, ExamAnswerStatus.Finish), (wrongExtra.Score, wrongExtra.Status));
        // Failed attempts leave the exam item Active, so it can be tried again.
        Assert.Equal(UserPlanStatus.Active, (await ProgressAsync(s.StudentId)).Items.Single(x => x.ItemId == s.Album.ExamItems[0].Id).Status);

        var right = await ScoreAsync("A", "B");
        // A and B alone earn 6, which meets the qualified score and passes without X.
        Assert.Equal((6m, ExamAnswerStatus.Pass), (right.Score, right.Status));
        // The returned questions mark which options were chosen.
        Assert.True(right.Questions.Single(x => x.Title == "Q1").Items.Single(x => x.Title == "A").IsSelected);
        Assert.Equal(UserPlanStatus.Finish, (await ProgressAsync(s.StudentId)).Items.Single(x => x.ItemId == s.Album.ExamItems[0].Id).Status);

        var read = await s.Student.GetFromJsonAsync<ExamAnswerResponseDto>($"/api/app/user-exam-histories/select/{right.HistoryId}");
        // Reading the history back by id gives the same score, qualified score and status, with
        // both questions.
        Assert.Equal((6m, 6m, ExamAnswerStatus.Pass, 2), (read.Score, read.QualifiedScore, read.Status, read.Questions.Count));
    }

    [Fact]
    public async Task A_locked_item_an_exam_item_on_the_course_route_and_another_users_history_are_refused()
    {
        var s = await StudyingAsync("1393000006");
        // Courses[1] belongs to the second plan, which is still locked.
        Assert.Equal("MCN:StatusError", await McnHost.ErrorCodeAsync(await FinishCourseAsync(s.Student, s.Album.Courses[1].Id)));
        // The exam cannot be answered before its plan's course is finished, even with the right
        // options.
        Assert.Equal("MCN:StatusError", await McnHost.ErrorCodeAsync(await AnswerAsync(s.Student, s.Album.Exams[0], "A", "B")));
        // Sending an exam item id to the course-finish route gets a different code from a locked
        // item.
        Assert.Equal("MCN:PermissionExceeded", await McnHost.ErrorCodeAsync(await FinishCourseAsync(s.Student, s.Album.ExamItems[0].Id)));

        (await FinishCourseAsync(s.Student, s.Album.Courses[0].Id)).EnsureSuccessStatusCode();
        var history = await (await AnswerAsync(s.Student, s.Album.Exams[0], "X")).Content.ReadFromJsonAsync<ExamAnswerResponseDto>();
        // The history belongs to the student, so the other client reading it by id is refused.
        Assert.Equal("MCN:PermissionExceeded", await McnHost.ErrorCodeAsync(await s.Admin.GetAsync($"/api/app/user-exam-histories/select/{history.HistoryId}")));
        // An unknown history id gives DataNotExists.
        Assert.Equal("MCN:DataNotExists", await McnHost.ErrorCodeAsync(await s.Student.GetAsync($"/api/app/user-exam-histories/select/{Guid.NewGuid()}")));
    }

    [Fact]
    public async Task Teacher_follows_a_students_day_and_plans_reads_an_item_and_marks_it_finished()
    {
        var s = await StudyingAsync("1393000007");
        // A classmate holding the same album shows that the teacher reads return only the queried
        // student's plans.
        var classmateId = (await (await host.StudentAsync("13930000072")).GetFromJsonAsync<StudentAppResponseDto>("/api/app/users/get-student")).UserId;
        (await s.Admin.PostAsJsonAsync("/api/app/user-plan-albums-admin/insert", new UserPlanAlbumsCreateRequestDto { UserId = classmateId, AlbumIds = [s.Album.Id] })).EnsureSuccessStatusCode();
        var group = Guid.NewGuid();
        // Fixed reference time; every plan and item window below is set to one hour either side of
        // it.
        var day = new DateTime(2026, 12, 11, 10, 0, 0);
        // The edits are made in a scope that closes before any request below is sent.
        using (var scope = host.Services.CreateScope())
        {
            // Times and the group are data that no code here writes.
            var services = scope.ServiceProvider;
            foreach (var plan in await services.GetRequiredService<IPlansRepository>().GetListAsync(x => x.AlbumId == s.Album.Id))
            {
                (plan.StartAt, plan.EndAt) = (day.AddHours(-1), day.AddHours(1));
            }
            foreach (var item in await services.GetRequiredService<IPlanItemsRepository>().GetListAsync(x => x.AlbumId == s.Album.Id))
            {
                (item.StartAt, item.EndAt) = (day.AddHours(-1), day.AddHours(1));
            }
            // Only this student's plans get the group, so the group filter selects them and not
            // the classmate's.
            foreach (var userPlan in await services.GetRequiredService<IUserPlansRepository>().GetListAsync(x => x.UserId == s.StudentId))
            {
                userPlan.GroupId = group;
            }
            // The album assignment is also given the group and marked Active directly.
            var userPlanAlbum = await services.GetRequiredService<IUserPlanAlbumsRepository>().FirstOrDefaultAsync(x => x.UserId == s.StudentId);
            (userPlanAlbum.GroupId, userPlanAlbum.Status) = (group, UserPlanStatus.Active);
            // One SaveChangesAsync on the scope's DbContext writes all the edits made above.
            await services.GetRequiredService<Microsoft.EntityFrameworkCore.DbContext>().SaveChangesAsync();
        }
        // The s format writes the time in sortable form without an offset.
        var query = $"userId={s.StudentId}&groupId={group}&nowTime={day:s}";

        var today = await s.Admin.GetFromJsonAsync<ResponseData<TeacherDtos.UserTodayPlanTeacherResponseDto>>($"/api/app/user-plan-teacher-service/get-user-today-plan?{query}");
        Assert.Equal(ResponseStatus.Success, today.Status);
        // One group entry comes back, holding both plans with their two items each.
        var todayPlans = Assert.Single(today.Data.UserTodayPlans).UserTodayPlans;
        // Ids are compared after sorting because the route's order is not asserted.
        Assert.Equal(s.Album.Plans.Select(x => x.Id).Order(), todayPlans.Select(x => x.Id).Order());
        Assert.All(todayPlans, x => Assert.Equal(2, x.UserPlanItems.Count));
        // A day later falls outside every window, so the body reports NotExit. Leaving out userId
        // on the next line reports ParamsError.
        Assert.Equal(ResponseStatus.NotExit, (await s.Admin.GetFromJsonAsync<ResponseData<TeacherDtos.UserTodayPlanTeacherResponseDto>>($"/api/app/user-plan-teacher-service/get-user-today-plan?userId={s.StudentId}&groupId={group}&nowTime={day.AddDays(1):s}")).Status);
        Assert.Equal(ResponseStatus.ParamsError, (await s.Admin.GetFromJsonAsync<ResponseData<TeacherDtos.UserTodayPlanTeacherResponseDto>>($"/api/app/user-plan-teacher-service/get-user-today-plan?groupId={group}")).Status);

        var plans = await s.Admin.GetFromJsonAsync<ResponseData<TeacherDtos.UserPlanTeacherResponseDto>>($"/api/app/user-plan-teacher-service/get-user-plan?{query}");
        Assert.Equal(ResponseStatus.Success, plans.Status);
        Assert.All(plans.Data.UserPlans, x => Assert.Equal(2, x.UserPlanItems.Count));
        Assert.Equal(s.Album.Plans.Select(x => x.Id).Order(), plans.Data.UserPlans.Select(x => x.Id).Order());

        // The teacher view of the exam item flags the right options, three in all across the
        // exam's two questions.
        var info = await s.Admin.GetFromJsonAsync<ResponseData<Plan.Teacher.Dtos.UserPlanItemInfoTeacherResponseDto>>($"/api/app/user-plan-teacher-service/get-user-plan-item-info?userId={s.StudentId}&id={s.Album.ExamItems[0].Id}");
        Assert.Equal((ResponseStatus.Success, true), (info.Status, info.Data.IsExam));
        Assert.Equal(3, Assert.Single(info.Data.Exams).ExamQuestions.SelectMany(x => x.ExamQuestionItems).Count(x => x.IsAnswer));

        var mark = new TeacherDtos.UserPlanItemStatusUpdateTeacherRequestDto { Id = s.Album.Courses[0].Id, UserId = s.StudentId, CompletePercent = 100, ViewDuration = 60 };
        var marked = await (await s.Admin.PutAsJsonAsync("/api/app/user-plan-teacher-service/update-user-plan-item-status", mark))
            .Content.ReadFromJsonAsync<ResponseData<TeacherDtos.UserPlanItemStatusUpdateTeacherResponseDto>>();
        // Marking the same course a second time still succeeds.
        Assert.Equal((ResponseStatus.Success, true), (marked.Status, marked.Data.Result));
        (await s.Admin.PutAsJsonAsync("/api/app/user-plan-teacher-service/update-user-plan-item-status", mark)).EnsureSuccessStatusCode();
        var (_, userPlans, items) = await ProgressAsync(s.StudentId);
        Assert.Equal((UserPlanStatus.Finish, 60m), items.Where(x => x.ItemId == s.Album.Courses[0].Id).Select(x => (x.Status, x.ViewDuration)).Single());
        // The repeat is not double counted: the first plan reads 50 for one of its two items, and
        // the stored ViewDuration is the 60 sent.
        Assert.Equal(50m, userPlans[0].CompletePercent);
    }

    [Fact]
    public async Task Teacher_and_back_office_read_a_students_plans_and_item_information()
    {
        var s = await StudyingAsync("1393000008");
        // The teacher in-progress route returns both plans of the one album, each with two items.
        var plans = await s.Admin.GetFromJsonAsync<List<TeacherDtos.UserTodayPlanResponseDto>>($"/api/app/user-plans-teacher/get-user-in-progress-plan?userId={s.StudentId}");
        Assert.Equal(s.Album.Plans.Select(x => x.Id).Order(), plans.Select(x => x.Plan.Id).Order());
        Assert.All(plans, x => Assert.Equal((s.Album.Id, 2), (x.PlanAlbum.Id, x.UserTodayPlanItems.Count)));

        // The teacher route shows the second plan's exam with its two questions.
        var teacherInfo = await s.Admin.GetFromJsonAsync<TeacherDtos.UserPlanItemInfoTeacherResponseDto>($"/api/app/user-plans-teacher/get-user-plan-item-info?userId={s.StudentId}&id={s.Album.ExamItems[1].Id}");
        Assert.Equal((true, 2), (teacherInfo.IsExam, Assert.Single(teacherInfo.Exams).ExamQuestions.Count));
        // The back-office route returns the second course's content for the same student.
        var adminInfo = await s.Admin.GetFromJsonAsync<TeacherDtos.UserPlanItemInfoTeacherResponseDto>($"/api/app/user-plans-admin/get-user-plan-item-info?userId={s.StudentId}&id={s.Album.Courses[1].Id}");
        Assert.Equal((false, "Lesson 2"), (adminInfo.IsExam, Assert.Single(adminInfo.UserPlanItemInfos).Content));
        // An unknown item id on this route fails with an error code, whereas the user-plan routes
        // above answer Fail in the body.
        Assert.Equal("MCN:ParameterValueError", await McnHost.ErrorCodeAsync(await s.Admin.GetAsync($"/api/app/user-plans-admin/get-user-plan-item-info?userId={s.StudentId}&id={Guid.NewGuid()}")));
    }
}
