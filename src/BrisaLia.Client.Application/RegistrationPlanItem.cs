namespace BrisaLia.Client.Application;

public sealed record RegistrationPlanItem(string View, string DllPath, string ProgIdKey, string ClassIdKey, string AddinKey);
