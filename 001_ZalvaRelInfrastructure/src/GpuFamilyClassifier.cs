/*
 * Maps a free-form GPU model name to a family label. The name is lowercased with the invariant
 * culture, then checked against four groups of substrings fetched by numeric id from
 * ClientInvariantResourceRuntime. The first group with any hit decides the label. A null, empty or
 * unmatched name gets the same fallback label.
 */
using ZalvaRel.Contracts.Resources;

namespace App.Sampling;

static class GpuFamilyClassifier
{
	public static string ClassifyGpu(string gpuModel)
	{
		// Turning null into an empty string sends it down the fallback path on the next line.
		string model = (gpuModel ?? string.Empty).ToLowerInvariant();
		if (model.Length == 0)
		{
			return ClientInvariantResourceRuntime.Get(1545357254);
		}
		// Contains is ordinal and case-sensitive, so a looked-up token can match only if it is
		// itself lowercase. The groups are tried in order, so a name that contains tokens from two
		// groups gets the earlier group's label.
		if (model.Contains(ClientInvariantResourceRuntime.Get(1693424133)) || model.Contains(ClientInvariantResourceRuntime.Get(1673881695)) || model.Contains(ClientInvariantResourceRuntime.Get(1444036720)) || model.Contains(ClientInvariantResourceRuntime.Get(1407010405)))
		{
			return ClientInvariantResourceRuntime.Get(1580062772);
		}
		if (model.Contains(ClientInvariantResourceRuntime.Get(1347311252)) || model.Contains(ClientInvariantResourceRuntime.Get(1500814094)) || model.Contains(ClientInvariantResourceRuntime.Get(1586358410)) || model.Contains(ClientInvariantResourceRuntime.Get(1494414331)) || model.Contains(ClientInvariantResourceRuntime.Get(1650256770)))
		{
			return ClientInvariantResourceRuntime.Get(1693256328);
		}
		if (model.Contains(ClientInvariantResourceRuntime.Get(1564125483)) || model.Contains(ClientInvariantResourceRuntime.Get(1306446831)) || model.Contains(ClientInvariantResourceRuntime.Get(1456000962)) || model.Contains(ClientInvariantResourceRuntime.Get(1397761051)))
		{
			return ClientInvariantResourceRuntime.Get(1514749141);
		}
		if (model.Contains(ClientInvariantResourceRuntime.Get(1557908150)) || model.Contains(ClientInvariantResourceRuntime.Get(1337255205)) || model.Contains(ClientInvariantResourceRuntime.Get(1460632935)) || model.Contains(ClientInvariantResourceRuntime.Get(1688606236)) || model.Contains(ClientInvariantResourceRuntime.Get(1409275301)) || model.Contains(ClientInvariantResourceRuntime.Get(1650518719)))
		{
			return ClientInvariantResourceRuntime.Get(1618789609);
		}
		return ClientInvariantResourceRuntime.Get(1545357254);
	}
}
