/*
 * Immutable record pairing a SimEdition with three strings and a FromUserCfg flag.
 */
using ZalmeVex.Core;

namespace Advisories;

public sealed record SimInstallation(SimEdition Edition, string UserCfg, string PackagesRoot, string Community,

    bool FromUserCfg);
