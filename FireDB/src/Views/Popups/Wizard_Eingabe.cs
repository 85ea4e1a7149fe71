namespace FireDB.ViewModels.Wizard;

/// <summary>
/// The input of the incident wizard; it carries the result the wizard hands back.
/// </summary>
public class Wizard_Eingabe
{
    public Wizard_Result Result { get; } = new();
}

public class Wizard_Result
{
}
