/*
 * Contract that looks up a skill document asynchronously by its string id.
 */
namespace Dranonia.Core;

public interface IAgentSkillResolver
{
    Task<AgentSkillDocument> ResolveAsync(string skillId, CancellationToken cancellationToken = default);
}
