/*
 * Stores business policies per user and account in a BusinessPolicies table via Dapper, with every
 * query and write filtered or keyed by the user and account ids fixed at construction.
 * SyncFromEbayAsync pulls the full policy set from EbayAccountService and upserts each one through
 * SavePolicyAsync, so a sync adds and updates rows but never removes ones no longer returned. Each
 * call opens its own connection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using System.Data.SqlClient;
using Calrator.Models;
using ZenriDex;
using System.Linq;
using System;

namespace Calrator.Data
{
    public class PolicyRepository : IPolicyRepository
    {
        private readonly string _connectionString;
        /// <summary>
        /// The user and account ids scope every read, upsert and delete; both default to 1 when not
        /// given.
        /// </summary>
        private readonly int _userId;
        private readonly int _accountId;

        public PolicyRepository(string connectionString, int userId = 1, int accountId = 1)
        {
            _connectionString = connectionString;
            _userId = userId;
            _accountId = accountId;
        }

        private SqlConnection CreateConnection() =>
            new SqlConnection(_connectionString);

        public async Task<List<Policy>> GetPoliciesAsync(string type)
        {
            using var conn = CreateConnection();
            const string sql = @"
                    SELECT PolicyID   AS Id,
                           Name,
                           PolicyType AS Type,
                           Description,
                           RawJSON
                    FROM   BusinessPolicies
                    WHERE  PolicyType = @Type
                      AND  UserID     = @UserId
                      AND  AccountID  = @AccountId
                    ORDER  BY Name";

            // Only policies of the requested type for this user and account come back, sorted by
            // name; an unknown type gives an empty list.
            var policies = await conn.QueryAsync<Policy>(sql, new 
                { 
                Type = type, 
                UserId = _userId, 
                AccountId = _accountId 
                });
            return policies.ToList();

        }
        public async Task SyncFromEbayAsync(
                string connectionString, EbayAccountContext ctx)
        {
            // The service gets the connectionString argument and the "EBAY_US" marketplace, while
            // the policies it returns are saved under this repository's user and account ids.
            var ebayService = new EbayAccountService(connectionString, ctx, "EBAY_US");
            // Saves run one at a time without a shared transaction, so a failure partway keeps the
            // policies already written.
            var policies = await ebayService.GetAllPoliciesAsync();

            // Save each policy to local DB using Dapper
            foreach (var policy in policies)
                await SavePolicyAsync(policy);
        }

        public async Task SavePolicyAsync(Policy policy)
        {
            using var conn = CreateConnection();

            const string sql = @"
                    MERGE BusinessPolicies WITH (HOLDLOCK) AS target
                    USING (SELECT @PolicyId AS PolicyID,
                                  @UserId   AS UserID,
                                  @AccountId AS AccountID) AS source
                       ON target.PolicyID  = source.PolicyID
                      AND target.UserID    = source.UserID
                      AND target.AccountID = source.AccountID
                    WHEN MATCHED THEN
                        UPDATE SET Name        = @Name,
                                   Description = @Description,
                                   RawJSON     = @RawJSON,
                                   PolicyType  = @Type
                    WHEN NOT MATCHED THEN
                        INSERT (PolicyID, UserID, AccountID, PolicyType, Name, Description, RawJSON)
                        VALUES (@PolicyId, @UserId, @AccountId, @Type, @Name, @Description, @RawJSON);";

            // The MERGE matches on policy, user and account together, updating the row if present
            // and inserting it otherwise; HOLDLOCK holds the key range so two concurrent saves of
            // the same policy cannot both insert. A null Description or RawJSON is stored as an
            // empty string.
            await conn.ExecuteAsync(sql, new
            {
                PolicyId    = policy.Id,
                UserId      = _userId,
                AccountId   = _accountId,
                Type        = policy.Type,
                Name        = policy.Name,
                Description = policy.Description ?? "",
                RawJSON     = policy.RawJSON ?? ""
            });
        }
        public async Task DeletePolicyAsync(long policyId)
        {
            using var conn = CreateConnection();

            // Deleting an id that belongs to another user or account, or that doesn't exist,
            // affects no rows and raises no error.
            await conn.ExecuteAsync(
                "DELETE FROM BusinessPolicies WHERE PolicyID = @id AND UserID = @userId AND AccountID = @accountId",
                new { id = policyId, userId = _userId, accountId = _accountId });
        }

    }
}
