// Stand-in for the backend API surface the client calls: domain types, DTOs, service interfaces, login.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CytaVex.Backend;
using CytaVex.Domain;

namespace CytaVex.Domain
{
    public enum LoginStatus { Success, UnknownExternalLogin, InvalidPassword, LockedOut }
    public class User { public long Id { get; set; } public string UserName { get; set; } = ""; public string Name { get; set; } = ""; public bool MustChangePassword { get; set; } }
    public class LoginResult { public LoginStatus Status { get; set; } public User? User { get; set; } }
}
namespace CytaVex.Authorization
{
    public class LoginService
    {
        private readonly BackendStore _s;
        public LoginService(BackendStore store) => _s = store;

        // 3 consecutive wrong passwords lock the user out for the store's life
        public async Task<LoginResult> LoginAsync(string userName, string password) => _s.Run(d =>
        {
            var u = d.Users.Find(x => string.Equals(x.UserName, userName, StringComparison.OrdinalIgnoreCase));
            if (u == null) return new LoginResult { Status = LoginStatus.UnknownExternalLogin };
            if (u.Failures >= 3) return new LoginResult { Status = LoginStatus.LockedOut };
            if (u.Password != password) { u.Failures++; return new LoginResult { Status = LoginStatus.InvalidPassword }; }
            u.Failures = 0;
            return new LoginResult { Status = LoginStatus.Success, User = BackendStore.Copy<User>(u) };
        });
    }
}

namespace CytaVex.Authorization.Roles
{
    public class RoleManager { public RoleManager(BackendStore store) { } }
}
namespace CytaVex.Repositories.Authentication.Dto
{
    public class GetUserPermissionsInputDto { public long? UserId { get; set; } public long RoleId { get; set; } }
}
namespace CytaVex.Users
{
    public interface IUserAppService
    {
        Task ChangePasswordOnFirstUseAsync(long userId, string currentPassword, string newPassword);
        Task<List<string>> GetPermissionsByRoleId(CytaVex.Repositories.Authentication.Dto.GetUserPermissionsInputDto input);
    }
}
namespace CytaVex.Company
{
    public class CompanyDto { public long Id { get; set; } public string Name { get; set; } = ""; public string Currency { get; set; } = ""; }
    public class CompanyUserDto { public long CompanyId { get; set; } public long UserId { get; set; } public long? RoleId { get; set; } }
}
namespace CytaVex.Company.Services
{
    public interface ICompanyService
    {
        Task<List<CompanyDto>> GetAllCompaniesByUserIdAsync(long userId);
        Task<List<CompanyUserDto>> GetCompanyUsersByCompanyId(long companyId);
    }
    public interface ICompanyContextService { long? CurrentCompanyId { get; } void SetCurrentCompanyId(long companyId); }
}
namespace CytaVex.Roles
{
    public class RoleDto { public long Id { get; set; } public string Name { get; set; } = ""; }
    public interface IRoleAppService { Task<RoleDto?> GetAsync(long roleId); }
}
namespace CytaVex.Equipments
{
    public class EquipmentDto { public long Id { get; set; } public long CompanyId { get; set; } public string Name { get; set; } = ""; public string Kind { get; set; } = ""; public string SerialNumber { get; set; } = ""; }
    public interface IEquipmentAppService
    {
        Task<List<EquipmentDto>> GetAllAsync(long companyId);
        Task<List<EquipmentDto>> SearchByNameAsync(long companyId, string term);
    }
}
namespace CytaVex.Realtime
{
    // Target: the page key the client maps to a menu page (e.g. "Equipments"); null points nowhere.
    public class NotificationDto { public long Id { get; set; } public string Title { get; set; } = ""; public string Detail { get; set; } = ""; public DateTime? CreatedAt { get; set; } public string Status { get; set; } = ""; public string? Target { get; set; } public bool IsRead { get; set; } }
    public interface IRealtimeBus
    {
        Task StartAsync(long userId, string name, long companyId);
        Task StopAsync();
        IReadOnlyList<NotificationDto> Notifications { get; }
        event EventHandler? NotificationsChanged;
        Task MarkAsReadAsync(long notificationId);
    }
}
namespace CytaVex.Assistant
{
    public interface IAssistantModel { Task<string> AskAsync(string prompt); }
}
