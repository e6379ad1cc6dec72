# CleanTool: meet oude bestanden in een map en ruimt ze met -Clean op;
# met -SpeedTest BASE meet het in plaats daarvan de internetsnelheid tegen de server op BASE.
# Draait in het proces van Lanvaria.exe (PowerShell 3.0), dat de SyveNex-klassen levert.
param(
    [string]$Path = [IO.Path]::GetTempPath(),
    [string]$Filter = '*',
    [int]$MinAgeDays = 7,
    [string[]]$Exclude = @(),
    [switch]$Clean,
    [string]$SpeedTest
)

# Het werk begint: sluit het splash-scherm.
[SyveNex.Startup]::SignalReady()

if ($SpeedTest) {
    [SyveNex.SpeedTest]::Start($SpeedTest, $SpeedTest + '/upload.php')
    while ('ping', 'down', 'pause', 'up' -contains [SyveNex.SpeedTest]::Phase) { Start-Sleep -Milliseconds 250 }
    if ([SyveNex.SpeedTest]::Phase -eq 'error') {
        [Console]::Error.WriteLine('Snelheidstest mislukt: ' + [SyveNex.SpeedTest]::Error)
        exit 1
    }
    [Console]::WriteLine(('Ping {0} ms, download {1} Mbit/s, upload {2} Mbit/s' -f [SyveNex.SpeedTest]::Ping, [SyveNex.SpeedTest]::Down, [SyveNex.SpeedTest]::Up))
    exit 0
}

$mb = 1024 * 1024
$found = [SyveNex.FastFiles]::Measure($Path, $Filter, $true, $MinAgeDays, $Exclude)
[Console]::WriteLine(('{0} bestanden ({1:N1} MB) ouder dan {2} dagen in {3}' -f $found[0], ($found[1] / $mb), $MinAgeDays, $Path))

if ($Clean) {
    $done = [SyveNex.FastFiles]::Delete($Path, $Filter, $true, $MinAgeDays, $Exclude)
    [Console]::WriteLine(('{0} bestanden verwijderd, {1:N1} MB vrijgemaakt, {2} niet te verwijderen' -f $done[0], ($done[1] / $mb), $done[2]))
}

exit 0
