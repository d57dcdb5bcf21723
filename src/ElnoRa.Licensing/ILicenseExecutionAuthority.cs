namespace ElnoRa.Licensing;

public interface ILicenseExecutionAuthority
{
    ExecutionAuthorizationMaterial CreateExecutionAuthorization(ExecutionAuthorizationRequest request);
}
