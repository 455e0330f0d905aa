namespace UI.Fabricator
{
    public class FabricatorTerminal { }
}
