using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.MCN.Enum.Plan;
using QuaviNia.XTime.MCN.Enums;
using QuaviNia.XTime.MCN.Plan;
using QuaviNia.XTime.MCN.Plan.Admin.Dtos;

namespace QuaviNia.XTime.MCN.Tests;

/// <summary>An album made through the back-office routes: plans in study order, each with a course and an exam item.</summary>
public record Album(Guid Id, List<PlansDto> Plans, List<PlanItemsDto> Courses, List<PlanItemsDto> ExamItems, List<ExamsDto> Exams);

public static class AlbumBuilder
{
    /// <summary>Puts an album row in, as the album back office (not part of this code) would.</summary>
    public static async Task<Guid> AddAlbumAsync(this McnHost host, Guid channelId, string title, Status status = Status.Enable, int sort = 0)
    {
        using var scope = host.Services.CreateScope();
        var album = new PlanAlbums { Id = Guid.NewGuid(), ChannelId = channelId, Title = title, Status = status, Sort = sort };
        await scope.ServiceProvider.GetRequiredService<IPlanAlbumsRepository>().InsertAsync(album, autoSave: true);
        return album.Id;
    }

    public static async Task<T> PostAsync<T>(this HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// Plans with Sort 20, 10, … (studied in that order); each has a course item (Sort 2) and then an exam item
    /// (Sort 1). Each exam qualifies at 6: question 1 (6 points, options A and B right, C wrong) and question 2
    /// (4 points, X right, Y wrong).
    /// </summary>
    public static async Task<Album> CreateAlbumAsync(this McnHost host, HttpClient admin, int planCount = 2)
    {
        var album = new Album(await host.AddAlbumAsync(Guid.NewGuid(), "Album"), [], [], [], []);
        for (var i = 0; i < planCount; i++)
        {
            var plan = await admin.PostAsync<PlansDto>("/api/app/plans-admin/insert", new PlansCreateDto { AlbumId = album.Id, Title = $"Plan {i + 1}", Status = Status.Enable, Sort = 20 - 10 * i });
            album.Plans.Add(plan);
            album.Courses.Add(await admin.PostAsync<PlanItemsDto>("/api/app/plan-items-admin/insert", new PlanItemsCreateDto
            {
                PlanId = plan.Id, Title = $"Course {i + 1}", Type = PlanItemType.Course, Status = Status.Enable, Sort = 2, Content = $"Lesson {i + 1}"
            }));
            var examItem = await admin.PostAsync<PlanItemsDto>("/api/app/plan-items-admin/insert", new PlanItemsCreateDto
            {
                PlanId = plan.Id, Title = $"Exam {i + 1}", Type = PlanItemType.Exam, Status = Status.Enable, Sort = 1
            });
            album.ExamItems.Add(examItem);
            (await admin.PutAsJsonAsync($"/api/app/exams-admin/update?itemId={examItem.Id}", new ExamsCreateDto
            {
                Title = $"Exam {i + 1}", QualifiedScore = 6, Status = Status.Enable, Sort = 1,
                Questions =
                [
                    Question("Q1", 6, 2, ("A", true), ("B", true), ("C", false)),
                    Question("Q2", 4, 1, ("X", true), ("Y", false))
                ]
            })).EnsureSuccessStatusCode();
            album.Exams.Add(await admin.GetFromJsonAsync<ExamsDto>($"/api/app/exams-admin/get?itemId={examItem.Id}"));
        }
        return album;
    }

    public static Guid Option(this ExamsDto exam, string title) => exam.Questions.SelectMany(x => x.Items).Single(x => x.Title == title).Id;

    private static ExamsDtoQuestion Question(string title, decimal score, int sort, params (string Title, bool IsAnswer)[] options)
    {
        return new ExamsDtoQuestion
        {
            Title = title, Score = score, Sort = sort, IsMulti = options.Count(x => x.IsAnswer) > 1, Status = Status.Enable,
            Items = options.Select((x, i) => new ExamsDtoQuestionItem { Title = x.Title, IsAnswer = x.IsAnswer, Status = Status.Enable, Sort = options.Length - i }).ToList()
        };
    }
}
