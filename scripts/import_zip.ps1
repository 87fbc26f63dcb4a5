# Imports a TerrainGen export ZIP into a new Workbench addon. TerrainGen Helper runs it (Importer.Start)
# and reads its output: each of the twelve steps opens with "== title ==", "  workbench: " lines tell
# what Workbench is doing, "New addon: " and "Report folder: " name what was made, and a failure is
# its message on standard error with a non-zero exit. With -Plan every check runs, but nothing is
# written into the addons folder and Workbench is not started.
param(
    [Parameter(Mandatory = $true)][string]$Zip,
    [Parameter(Mandatory = $true)][string]$AddonsDir,
    [string]$ToolsDir = "",
    [string]$GameDir = "",
    [switch]$Plan
)

$ErrorActionPreference = 'Stop'
$ErrorView = 'NormalView'
Add-Type -AssemblyName System.IO.Compression.FileSystem

$WorkbenchExe = 'Workbench\ArmaReforgerWorkbenchSteamDiag.exe'
$CoreProjectGuid = '58D0FB3206B6F859'
$results = New-Object System.Collections.Generic.List[string]

# The helper may hand over paths with either separator; .NET and native programs need this system's.
function Native([string]$path) { $path -replace '[\\/]', [IO.Path]::DirectorySeparatorChar }

function Step([string]$title) {
    $script:stepTitle = $title
    Write-Output "== $title =="
}

function Result([string]$text) {
    $results.Add("$stepTitle`: $text")
    Write-Output "  $text"
}

function Heightmap {
    $out = & python (Join-Path $PSScriptRoot 'heightmap.py') @args 2>&1
    if ($LASTEXITCODE -ne 0) { throw (($out | ForEach-Object { "$_" }) -join ' ') }
    $out
}

Step 'Checking the folders'
$Zip = Native $Zip
$AddonsDir = Native $AddonsDir
$ToolsDir = Native $ToolsDir
$GameDir = Native $GameDir
$workbench = Native (Join-Path $ToolsDir $WorkbenchExe)
if ($ToolsDir -eq '' -or -not (Test-Path -LiteralPath $workbench -PathType Leaf)) {
    throw "Arma Reforger Tools not found: no $WorkbenchExe in '$ToolsDir'."
}
if ($GameDir -eq '' -or -not (Test-Path -LiteralPath (Join-Path $GameDir (Native 'addons\data')) -PathType Container)) {
    throw "Arma Reforger not found: no addons\data in '$GameDir'."
}
if (-not (Test-Path -LiteralPath $AddonsDir -PathType Container)) {
    throw "Workbench addons folder not found: $AddonsDir"
}
Result "Tools, game and addons folder found"

Step 'Reading the ZIP'
if (-not (Test-Path -LiteralPath $Zip -PathType Leaf)) { throw "ZIP not found: $Zip" }
$archive = [IO.Compression.ZipFile]::OpenRead($Zip)
try {
    $entries = @($archive.Entries | ForEach-Object { $_.FullName })
} finally {
    $archive.Dispose()
}
if ($entries -notcontains 'heightmap.png') {
    throw "$(Split-Path -Leaf $Zip) is not a TerrainGen export: it holds no heightmap.png."
}
Result "$($entries.Count) files, heightmap.png among them"

Step 'Unpacking the export'
$work = Join-Path ([IO.Path]::GetTempPath()) ('terraingen-import-' + [guid]::NewGuid().ToString('N'))
$export = Join-Path $work 'export'
[IO.Compression.ZipFile]::ExtractToDirectory($Zip, $export)
$png = Join-Path $export 'heightmap.png'
Result "Unpacked into $export"

Step 'Checking the heightmap'
$heightmap = @{}
foreach ($pair in -split (Heightmap check $png)) {
    $key, $value = $pair -split '=', 2
    $heightmap[$key] = $value
}
$width = [int]$heightmap.width
$height = [int]$heightmap.height
Result "$width x $height pixels, mode $($heightmap.mode), values $($heightmap.min) to $($heightmap.max)"

Step 'Converting the heightmap'
$asc = Join-Path $work 'heightmap.asc'
Heightmap convert $png $asc | Out-Null
Result "ESRI ASCII grid written: $asc"

Step 'Naming the addon'
$name = [IO.Path]::GetFileNameWithoutExtension($Zip)
$addon = Join-Path $AddonsDir $name
if (Test-Path -LiteralPath $addon) { throw "An addon named $name exists already: $addon. No addon is overwritten." }
Result "Addon $name"

Step 'Creating the addon'
$gproj = Join-Path $addon 'addon.gproj'
if ($Plan) {
    Result "Would create $addon with addon.gproj"
} else {
    New-Item -ItemType Directory -Path $addon | Out-Null
    Write-Output "New addon: $addon"
    $guid = [guid]::NewGuid().ToString('N').Substring(0, 16).ToUpperInvariant()
    Set-Content -LiteralPath $gproj -Encoding ascii -Value @(
        'GameProject {',
        " ID `"$name`"",
        " GUID `"$guid`"",
        " TITLE `"$name`"",
        ' Dependencies {',
        "  `"$CoreProjectGuid`"",
        ' }',
        '}'
    )
    Result "addon.gproj written, depending on the game's core project"
}

Step 'Copying the terrain'
if ($Plan) {
    Result "Would copy heightmap.png and heightmap.asc into $addon"
} else {
    Copy-Item -LiteralPath $png, $asc -Destination $addon
    Result "heightmap.png and heightmap.asc copied"
}

Step 'Running Workbench'
$addonAsc = Join-Path $addon 'heightmap.asc'
if ($Plan) {
    Result "Would run $workbench on $gproj"
} else {
    & $workbench -gproj $gproj -wbModule=WorldEditor $addonAsc | ForEach-Object { Write-Output "  workbench: $_" }
    if ($LASTEXITCODE -ne 0) { throw "Workbench failed (exit $LASTEXITCODE)." }
    Result "Workbench finished"
}

Step 'Checking the addon'
if (-not $Plan) {
    foreach ($file in $gproj, (Join-Path $addon 'heightmap.png'), $addonAsc) {
        if (-not (Test-Path -LiteralPath $file -PathType Leaf)) { throw "The addon is missing $file." }
    }
    $asc = $addonAsc
}
$values = 0
Get-Content -LiteralPath $asc | Select-Object -Skip 5 | ForEach-Object { $values += (-split $_).Count }
if ($values -ne $width * $height) {
    throw "heightmap.asc holds $values values, not $width x $height."
}
Result "$values heights in heightmap.asc"

Step 'Writing the report'
$reportDir = Join-Path $work 'report'
if ($Plan) {
    Result "Would write report.txt into $reportDir"
} else {
    Result "report.txt written"
    New-Item -ItemType Directory -Path $reportDir | Out-Null
    Set-Content -LiteralPath (Join-Path $reportDir 'report.txt') -Value (@(
        "TerrainGen import of $Zip",
        "Heightmap: $width x $height pixels, values $($heightmap.min) to $($heightmap.max)",
        "Addon: $addon",
        ''
    ) + $results)
    Write-Output "Report folder: $reportDir"
}

Step 'Cleaning up'
if ($Plan) {
    Remove-Item -LiteralPath $work -Recurse -Force
    Write-Output "  Plan complete: no files changed"
} else {
    Remove-Item -LiteralPath $export -Recurse -Force
    Write-Output "  Unpacked export removed; the report stays in $reportDir"
}
exit 0
