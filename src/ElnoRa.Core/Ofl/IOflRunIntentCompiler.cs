/*
 * Contract for turning an OflCompileRequest into an OflCompilationResult through Compile.
 */
using System.Security.Cryptography;

namespace ElnoRa.Core;

public interface IOflRunIntentCompiler
{
    OflCompilationResult Compile(OflCompileRequest request);
}
