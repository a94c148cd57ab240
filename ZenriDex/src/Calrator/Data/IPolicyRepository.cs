using System.Collections.Generic;
using System.Threading.Tasks;
using Calrator.Models;

namespace Calrator.Data
{
    /// <summary>
    /// Defines the contract for local-database operations on Policy rows.
    /// </summary>
    public interface IPolicyRepository
    {
        /// <summary>
        /// Returns all policies of the specified type.
        /// </summary>
        Task<List<Policy>> GetPoliciesAsync(string type);

        /// <summary>
        /// Inserts or updates a policy row.
        /// </summary>
        Task SavePolicyAsync(Policy policy);

        /// <summary>
        /// Removes a policy by its primary key.
        /// </summary>
        Task DeletePolicyAsync(long policyId);
    }
}
