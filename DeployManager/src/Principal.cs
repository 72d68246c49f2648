namespace DeployManager
{
    /// <summary>
    /// The kinds of account the principal picker lists; each gets its own icon.
    /// </summary>
    public enum PrincipalCategory
    {
        ManagedUser,
        BuiltinUser,
        User,
        LocalGroup,
        GlobalGroup
    }

    /// <summary>
    /// One account or group offered by the principal picker.
    /// </summary>
    public class Principal
    {
        public Principal(PrincipalCategory category, string name)
            : this(category, name, null)
        {
        }

        public Principal(PrincipalCategory category, string name, string comment)
        {
            this.Category = category;
            this.Name = name;
            this.Comment = comment;
        }

        public PrincipalCategory Category { get; private set; }
        public string Name { get; private set; }
        public string Comment { get; private set; }
    }
}
