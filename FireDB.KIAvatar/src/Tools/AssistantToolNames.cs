/*
 * Tool name constants, all under the "client." prefix; three of them also appear in the default
 * allow-list.
 */
namespace FireDB.KIAvatar.Tools;

public static class AssistantToolNames
{
    public const string ClientGetContext = "client.get_context";
    public const string ClientListActions = "client.list_actions";
    public const string ClientInvokeAction = "client.invoke_action";
    public const string ClientOpenView = "client.open_view";
    public const string ClientGetAutomationAudit = "client.get_automation_audit";
}
