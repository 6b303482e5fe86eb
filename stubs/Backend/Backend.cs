// Stand-in for the backend server: seed.json loaded once, state kept in memory under one lock, the API served in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using CytaVex.Assistant;
using CytaVex.Authorization;
using CytaVex.Authorization.Roles;
using CytaVex.Company;
using CytaVex.Company.Services;
using CytaVex.Domain;
using CytaVex.Equipments;
using CytaVex.Realtime;
using CytaVex.Repositories.Authentication.Dto;
using CytaVex.Roles;
using CytaVex.Users;
using static CytaVex.Backend.BackendStore;

namespace CytaVex.Backend;

internal sealed class SeedUser : User { public string Password { get; set; } = ""; public int Failures; }
internal sealed class SeedRole : RoleDto { public List<string> Permissions { get; set; } = new(); }
internal sealed class SeedNote : NotificationDto { public long UserId { get; set; } public long CompanyId { get; set; } }
internal sealed record Seed(List<CompanyDto> Companies, List<SeedRole> Roles, List<SeedUser> Users, List<CompanyUserDto> Members, List<EquipmentDto> Equipment, List<SeedNote> Notifications);

public sealed class BackendStore
{
    private readonly Seed _d;
    public BackendStore(string? seedPath = null) => _d = JsonSerializer.Deserialize<Seed>(
        File.ReadAllBytes(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
    internal T Run<T>(Func<Seed, T> f) { lock (_d) return f(_d); }
    // detached copy with only T's properties: callers never hold store objects
    internal static T Copy<T>(T x) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(x))!;
}

internal sealed class Api : IUserAppService, ICompanyService, ICompanyContextService, IRoleAppService, IEquipmentAppService, IRealtimeBus, IAssistantModel
{
    private readonly BackendStore _s;
    private long? _current, _user, _company;
    private IReadOnlyList<NotificationDto> _notes = Array.Empty<NotificationDto>();
    public Api(BackendStore s) => _s = s;

    public async Task ChangePasswordOnFirstUseAsync(long userId, string currentPassword, string newPassword) => _s.Run(d =>
    {
        var u = d.Users.Find(x => x.Id == userId);
        if (u == null || u.Password != currentPassword) throw new InvalidOperationException("The current password is incorrect.");
        u.Password = newPassword;
        return u.MustChangePassword = false;
    });
    public async Task<List<string>> GetPermissionsByRoleId(GetUserPermissionsInputDto input) =>
        _s.Run(d => d.Roles.Find(r => r.Id == input.RoleId)?.Permissions.ToList() ?? new());

    public async Task<List<CompanyDto>> GetAllCompaniesByUserIdAsync(long userId) =>
        _s.Run(d => Copy(d.Companies.FindAll(c => d.Members.Exists(m => m.UserId == userId && m.CompanyId == c.Id))));
    public async Task<List<CompanyUserDto>> GetCompanyUsersByCompanyId(long companyId) => _s.Run(d => Copy(d.Members.FindAll(m => m.CompanyId == companyId)));
    public long? CurrentCompanyId => _s.Run(_ => _current);
    public void SetCurrentCompanyId(long companyId) => _s.Run(_ => _current = companyId);
    public async Task<RoleDto?> GetAsync(long roleId) => _s.Run(d => d.Roles.Find(r => r.Id == roleId) is { } r ? Copy<RoleDto>(r) : null);

    public async Task<List<EquipmentDto>> GetAllAsync(long companyId) => Equipment(companyId, _ => true);
    public async Task<List<EquipmentDto>> SearchByNameAsync(long companyId, string term) => string.IsNullOrWhiteSpace(term) ? new()
        : Equipment(companyId, e => e.Name.Contains(term.Trim(), StringComparison.OrdinalIgnoreCase));
    private List<EquipmentDto> Equipment(long companyId, Predicate<EquipmentDto> f) => _s.Run(d => Copy(d.Equipment.FindAll(e => e.CompanyId == companyId && f(e))));

    public IReadOnlyList<NotificationDto> Notifications => _notes;
    public event EventHandler? NotificationsChanged;
    public async Task StartAsync(long userId, string name, long companyId) => Refresh(_ => (_user, _company) = (userId, companyId));
    public async Task StopAsync() => Refresh(_ => _user = null);
    public async Task MarkAsReadAsync(long notificationId) => Refresh(d => d.Notifications.Find(n => n.Id == notificationId) is { } n && (n.IsRead = true));
    private void Refresh<T>(Func<Seed, T> change)
    {
        _notes = _s.Run(d =>
        {
            change(d);
            return Copy(d.Notifications.Where(n => n.UserId == _user && n.CompanyId == _company).OrderByDescending(n => n.CreatedAt).ToList<NotificationDto>());
        });
        NotificationsChanged?.Invoke(this, EventArgs.Empty);
    }

    // the AI assistant model is a host this machine lacks
    public async Task<string> AskAsync(string prompt) => $"The assistant model is not available on this machine, so \"{prompt}\" cannot be answered.";
}

public static class BackendServiceCollectionExtensions
{
    public static IServiceCollection AddInProcessBackend(this IServiceCollection services, string? seedPath = null)
    {
        services.AddSingleton(_ => new BackendStore(seedPath)).AddSingleton<LoginService>().AddSingleton<RoleManager>().AddSingleton<Api>();
        foreach (var t in typeof(Api).GetInterfaces()) services.AddSingleton(t, p => p.GetRequiredService<Api>());
        return services;
    }
}
