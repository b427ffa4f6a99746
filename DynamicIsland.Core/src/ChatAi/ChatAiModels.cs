/*
 * Enums naming the roles of chat messages, the categories a chat input can be rejected for, and
 * attachment kinds.
 */
namespace DynamicIsland.Core.ChatAi;

public enum ChatAiRole
{
    User,
    Assistant,
    System,
}

public enum ChatAiRejection
{
    None,
    Empty,
    TooLong,
    InstructionOverride,
    PromptExtraction,
    InfrastructureProbe,
    JailbreakPersona,
}

public enum ChatAttachmentKind
{
    Image,
    Document,
    Data,
    Other,
}
