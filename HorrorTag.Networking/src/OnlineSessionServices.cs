/*
 * Builds an EOS configuration from six required environment variables, throwing on the first one
 * that is unset or blank, and declares immutable records describing a lobby and its members.
 */
namespace HorrorTag.Networking;
public sealed record EosConfiguration(
	string ProductId,string SandboxId,string DeploymentId,string ClientId,string ClientSecret,string EncryptionKey) {
	public static EosConfiguration FromEnvironment()=>new(
		Required("EOS_PRODUCT_ID"),Required("EOS_SANDBOX_ID"),Required("EOS_DEPLOYMENT_ID"),
		Required("EOS_CLIENT_ID"),Required("EOS_CLIENT_SECRET"),Required("EOS_ENCRYPTION_KEY"));
	private static string Required(string name) {
		string? value=Environment.GetEnvironmentVariable(name);
		// A value of only whitespace counts as missing, so the exception names the first absent
		// variable in argument order.
		if(string.IsNullOrWhiteSpace(value))throw new InvalidOperationException($"Missing {name}. Configure the matching value from the EOS Developer Portal.");
		return value;
	}
}
public sealed record LobbyMember(string ProductUserId,string DisplayName,bool IsOwner);
public sealed record HorrorLobby(string LobbyId,string OwnerProductUserId,int MaxMembers,IReadOnlyList<LobbyMember> Members);
