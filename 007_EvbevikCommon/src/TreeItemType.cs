namespace Evbevik.Common
{
    /// <summary>
    /// Kinds of nodes in the navigation tree. Names that the RabbitMQ parts spell differently for
    /// one kind share a value.
    /// </summary>
    public enum TreeItemType
    {
        None = 0,
        Root,
        MachinesHolderItem,
        ProjectGroup,
        Machine,
        Config,
        Menu,
        Folder,
        FolderAllQueuesIncludingSubqueues,
        QueueGroup,
        QueueSubgroup,
        CustomFolderRoot,
        CustomFolder,
        CollapsedGroup,
        Queue,
        RMQVhost,
        Vhost = RMQVhost,
        VHOST = RMQVhost,
        RMQAllPolices,
        RMQBinding,
        Binding = RMQBinding,
        Bindings = RMQBinding,
        RMQShovels,
        RMQUserPolicies,
        PolicyUser = RMQUserPolicies,
        SpecificPolicyFolderUser = RMQUserPolicies,
        RMQOperatorPolicies,
        PolicyOperator = RMQOperatorPolicies,
        RMQUserPolicy,
        PolicyUserItem = RMQUserPolicy,
        SpecificPolicyUser = RMQUserPolicy,
        RMQOperatorPolicy,
        PolicyOperatorItem = RMQOperatorPolicy,
        SpecificPolicyOperator = RMQOperatorPolicy,
        Policy,
        OperatorPolicy
    }
}
