/*
 * Maps users, each with a list of roles, to the Users table, and adds a role search to the generic
 * repository.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using FenbeRen.Zero.DAL;

namespace FenbeRen.One.Users;

public class User
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Roles { get; set; } = [];
}

public record UserIdName(string Id, string Name)
{
    public static UserIdName New(User user) => new(user.Id, user.Name);
}

public interface IUserRepo : IRepo<User, string>
{
    Task<IList<User>> SearchUsersByRolesAsync(string[] roles);
}

public class UserRepo(ZeroDbContext db) : Repo<User, string>(db), IUserRepo
{
    /// <summary>
    /// Returns the users who hold at least one of the given roles, ordered by Id; an empty roles
    /// array matches nobody.
    /// </summary>
    public async Task<IList<User>> SearchUsersByRolesAsync(string[] roles) =>
        await Db.Set<User>().Where(u => u.Roles.Any(r => roles.Contains(r))).OrderBy(u => u.Id).ToListAsync();
}

public class UserEntityTypeConfiguration : IEntityTypeConfiguration<User>
{
    public void Configure(EntityTypeBuilder<User> builder) => builder.ToTable("Users");
}
