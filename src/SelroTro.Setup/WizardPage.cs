namespace SelroTro.Setup;

/// <summary>Pages of the setup wizard.</summary>
internal enum WizardPage { Welcome, License, Options, Confirm, Progress, Finish }
