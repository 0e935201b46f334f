// Stand-in for the maker's DILMLicense credential store: a licence and credential store that always
// refuses. No credential is ever found, so the maker's databases (telemetry, registration) stay unreachable.
namespace DILMLicense
{
    /// <summary>A stored database credential. The stand-in never creates one.</summary>
    public sealed class DatabaseCredential
    {
        private readonly string connectionString;

        private DatabaseCredential(string connectionString) { this.connectionString = connectionString; }

        public string GetConnectionString() { return connectionString; }
    }

    public static class DbCredentialStore
    {
        /// <summary>Looks up the named credential: none is ever found.</summary>
        public static DatabaseCredential Load(string name) { return null; }

        /// <summary>Registration tracking needs the named credential, which is never found: nothing is tracked.</summary>
        public static void ConfigureRegistrationTracker(string name) { }
    }
}
