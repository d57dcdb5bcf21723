/*
 * Computes a one-sided 95% lower bound on a success rate from Beta distribution parameters using
 * only deterministic numerics. BetaInverse bisects on RegularizedBeta, which multiplies a
 * LogGamma-based prefactor by a continued fraction and switches to the symmetric form on the far
 * side of the mean so the fraction converges quickly.
 */
namespace ElnoRa.Core;

/// <summary>Conjugate reliability estimates with no probabilistic sampling.</summary>
public static class DrareriaReliabilityMath
{
    /// <summary>
    /// Returns the 5% quantile of Beta(alpha, beta); for alpha = beta = 1 the distribution is
    /// uniform, so the result is 0.05.
    /// </summary>
    public static double BetaLowerBound95(double alpha, double beta) => BetaInverse(0.05, alpha, beta);

    public static double BetaInverse(double probability, double alpha, double beta)
    {
        // The negated comparisons also reject a NaN probability, which would slip past plain range
        // tests.
        if (!(probability > 0) || !(probability < 1) || !double.IsFinite(alpha) || !double.IsFinite(beta) || alpha <= 0 || beta <= 0)
            throw new ArgumentOutOfRangeException(nameof(probability), "Probability must be in (0,1) and beta parameters must be positive.");
        var low = 0d;
        var high = 1d;
        // The CDF rises monotonically in x, so bisection keeps the quantile inside [low, high];
        // 100 halvings shrink the interval below double precision.
        for (var index = 0; index < 100; index++)
        {
            var middle = (low + high) / 2;
            if (RegularizedBeta(middle, alpha, beta) < probability) low = middle;
            else high = middle;
        }
        return (low + high) / 2;
    }

    private static double RegularizedBeta(double x, double alpha, double beta)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        // Computes the prefactor x^alpha (1-x)^beta / B(alpha, beta) in log space so that large
        // parameters do not overflow.
        var factor = Math.Exp(LogGamma(alpha + beta) - LogGamma(alpha) - LogGamma(beta) + alpha * Math.Log(x) + beta * Math.Log(1 - x));
        // Above the switch point it uses I_x(a,b) = 1 - I_{1-x}(b,a); with alpha = beta = 1 the
        // switch is at 0.5.
        return x < (alpha + 1) / (alpha + beta + 2)
            ? factor * ContinuedFraction(x, alpha, beta) / alpha
            : 1 - factor * ContinuedFraction(1 - x, beta, alpha) / beta;
    }

    private static double ContinuedFraction(double x, double alpha, double beta)
    {
        var sum = alpha + beta;
        var plus = alpha + 1;
        var minus = alpha - 1;
        var m = 1d;
        var d = 1 - sum * x / plus;
        // Modified Lentz evaluation replaces any near-zero denominator with 1e-300 to avoid
        // dividing by zero. Each loop step applies one even and one odd term and stops after 200
        // steps or once the last factor is within 3e-14 of 1.
        d = Math.Abs(d) < 1e-300 ? 1e-300 : d;
        d = 1 / d;
        var result = d;
        for (var i = 1; i <= 200; i++)
        {
            var even = 2 * i;
            var delta = i * (beta - i) * x / ((minus + even) * (alpha + even));
            d = 1 + delta * d;
            d = Math.Abs(d) < 1e-300 ? 1e-300 : d;
            m = 1 + delta / m;
            m = Math.Abs(m) < 1e-300 ? 1e-300 : m;
            d = 1 / d; result *= d * m;
            delta = -(alpha + i) * (sum + i) * x / ((alpha + even) * (plus + even));
            d = 1 + delta * d; d = Math.Abs(d) < 1e-300 ? 1e-300 : d;
            m = 1 + delta / m; m = Math.Abs(m) < 1e-300 ? 1e-300 : m;
            d = 1 / d; var change = d * m; result *= change;
            if (Math.Abs(change - 1) <= 3e-14) break;
        }
        return result;
    }

    private static double LogGamma(double value)
    {
        var coefficients = new[] { 676.5203681218851, -1259.1392167224028, 771.3234287776531, -176.6150291621406, 12.507343278686905, -0.13857109526572012, 9.984369578019572e-6, 1.5056327351493116e-7 };
        // Lanczos approximation; arguments below 0.5 go through the reflection formula with 1 -
        // value.
        if (value < 0.5) return Math.Log(Math.PI) - Math.Log(Math.Sin(Math.PI * value)) - LogGamma(1 - value);
        value -= 1;
        var series = 0.99999999999980993;
        for (var index = 0; index < coefficients.Length; index++) series += coefficients[index] / (value + index + 1);
        var t = value + coefficients.Length - 0.5;
        return 0.5 * Math.Log(2 * Math.PI) + (value + 0.5) * Math.Log(t) - t + Math.Log(series);
    }
}
