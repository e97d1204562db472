namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Install folders, read from the registry that the installer writes, and the files in ACLM
    /// home. Static readonly, so a missing home surfaces as a TypeInitializationException.
    /// </summary>
    public static class ACLMConstants
    {
        public static readonly string ACLMHomeConstant = RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "ACLMHome");
        public static readonly string AssetHomeConstant = RegistryHelper.ReadReg("MellaDor\\CPSS8\\ActiveCheck", "AssetHome");
        public static readonly string ACLMConfigFileConstant = PathHelper.Combine(ACLMHomeConstant, "ACLMConfig.xml");
        public static readonly string ACLMRunningSemFileConstant = PathHelper.Combine(ACLMHomeConstant, "ACLMRunning.sem");
    }
}
