using System.Reflection;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;

namespace DraneRia.Core.Data;

/// <summary>
/// Creates the schema of appdata.db when it is missing and puts in what a first run needs:
/// the built-in admin with an empty password, the English language, the sample job and the
/// start of the event log hash chain. Safe to run at every start.
/// </summary>
public static class AppDatabaseInitializer
{
    private const string SchemaResourceName = "DraneRia.Core.Data.Schema.sql";

    public static void Initialize(SqliteConnectionFactory connectionFactory)
    {
        using (var connection = connectionFactory.CreateOpenConnection())
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = ReadSchema();
                command.ExecuteNonQuery();
            }

            EventLogHashChain.InitializeIfNeeded(connection);
        }

        var userRepository = new UserRepository(connectionFactory);
        if (userRepository.GetAll().Count == 0)
        {
            (string hash, string salt) = PasswordHasher.HashPassword(string.Empty);
            userRepository.Add(new User
            {
                Username = DefaultAdminAccount.Username,
                PasswordHash = hash,
                PasswordSalt = salt,
                FullName = "Administrator",
                Role = "Administrator",
                IsActive = true,
            });
        }

        new LanguageRepository(connectionFactory).Add(new Language { LanguageCode = "en", DisplayName = "English" });
        new SampleDataSeeder(connectionFactory).SeedIfEmpty();
    }

    private static string ReadSchema()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SchemaResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{SchemaResourceName}' is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
