/*
 * Stores application accounts; lookups by id or username return nullable users, and RecordLogin
 * stores a sign-in time.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface IUserRepository
{
    int Add(User user);
    User? GetById(int userId);
    User? GetByUsername(string username);
    IReadOnlyList<User> GetAll();
    void Update(User user);
    void Delete(int userId);
    void RecordLogin(int userId, DateTime loginDateTime);
}
