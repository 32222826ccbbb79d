# compact.ps1: the Dev Drives job. Talvevo writes it, with VhdNative.cs and plan.json, into
# Program Files\Talvevo\Dev Drives (DevDrives.TurnOn) and runs it elevated:
#   -Mode SetUp    registers the two scheduled tasks the plan names, both run as SYSTEM:
#                  "Get ready" (started by the agent with schtasks /Run, so the plan's users may run it)
#                  and "At the next restart" (at startup, enabled only while a run is armed).
#   -Mode Remove   unregisters them and takes the job's files away (DevDrives.TurnOff).
#   -Mode Ready    "Get ready": puts back a plan's drive that Windows attaches by itself but hasn't,
#                  then arms the restart run when the plan's disks hold enough unused, or disarms it.
#   -Mode Restart  "At the next restart": compacts the armed disks before anyone uses them.
# It writes what the agent reads: state.json (DevDrivesState), running.json while a run goes, log.txt.
param(
    [Parameter(Mandatory = $true)]
    [ValidateSet('SetUp', 'Remove', 'Ready', 'Restart')]
    [string]$Mode
)

$ErrorActionPreference = 'Stop'
$here = $PSScriptRoot
$planFile = Join-Path $here 'plan.json'
$stateFile = Join-Path $here 'state.json'
$runningFile = Join-Path $here 'running.json'
$logFile = Join-Path $here 'log.txt'
$powershell = Join-Path $env:SystemRoot 'System32\WindowsPowerShell\v1.0\powershell.exe'

function Log([string]$text) {
    Add-Content -LiteralPath $logFile -Value ('{0:yyyy-MM-dd HH:mm:ss} {1}: {2}' -f (Get-Date), $Mode, $text) -Encoding UTF8
}

# Times go to the files as ISO 8601 UTC, as the agent reads them; Windows PowerShell reads them back as text.
function Utc([datetime]$t) { $t.ToUniversalTime().ToString('o') }
function When($text) {
    if ($text) { [datetime]::Parse($text, [Globalization.CultureInfo]::InvariantCulture, [Globalization.DateTimeStyles]::RoundtripKind).ToUniversalTime() }
}

function Read-Json([string]$file) { Get-Content -LiteralPath $file -Raw -Encoding UTF8 | ConvertFrom-Json }

function Read-State {
    if (Test-Path -LiteralPath $stateFile) { $s = Read-Json $stateFile; if ($s) { return $s } }
    [pscustomobject]@{ armedUtc = $null; armedBytes = $null; armedFiles = $null; tries = 0; lastRunUtc = $null; runs = @() }
}

# Written beside itself, then moved in place: the agent never reads half of it.
function Save-Json($value, [string]$file) {
    ConvertTo-Json $value -Depth 6 | Set-Content -LiteralPath "$file.part" -Encoding UTF8
    Move-Item -LiteralPath "$file.part" -Destination $file -Force
}

function Task-Parts([string]$name) {
    $cut = $name.LastIndexOf('\')
    @{ TaskPath = $name.Substring(0, $cut + 1); TaskName = $name.Substring($cut + 1) }
}

function Set-Restart([bool]$on) {
    $t = Task-Parts $plan.tasks.restart
    if ($on) { Enable-ScheduledTask @t | Out-Null } else { Disable-ScheduledTask @t | Out-Null }
}

function Disarm($state) {
    $state.armedUtc = $null; $state.armedBytes = $null; $state.armedFiles = $null; $state.tries = 0
}

# Whether Windows is set to attach the file by itself at startup.
function Auto-Attached([string]$file) {
    $key = 'HKLM:\SYSTEM\CurrentControlSet\Control\AutoAttachVirtualDisks'
    if (-not (Test-Path $key)) { return $false }
    foreach ($k in Get-ChildItem $key) {
        if ((Get-ItemProperty -LiteralPath $k.PSPath -ErrorAction SilentlyContinue).Path -eq $file) { return $true }
    }
    $false
}

# An attached disk as the agent measures it: its file, its volumes' letters and label, what they
# use, what the file takes, and its host's space. Null when it isn't attached.
function Measure-Disk([string]$file) {
    $image = Get-DiskImage -ImagePath $file -ErrorAction SilentlyContinue
    if (-not $image -or -not $image.Attached) { return $null }
    $parts = @(Get-Partition -DiskNumber $image.Number -ErrorAction SilentlyContinue)
    $volumes = @($parts | Get-Volume -ErrorAction SilentlyContinue | Where-Object { $_ })
    $used = 0L
    foreach ($v in $volumes) { $used += $v.Size - $v.SizeRemaining }
    $size = [VhdNative]::SizeOnDisk($file)
    $host_ = New-Object IO.DriveInfo ([IO.Path]::GetPathRoot($file))
    [pscustomobject]@{
        File = $file; Used = $used; Size = $size; Slack = [Math]::Max(0L, $size - $used)
        Letters = @($parts | Where-Object { $_.DriveLetter -match '[A-Z]' } | ForEach-Object { "$($_.DriveLetter):\" })
        Lettered = @($parts | Where-Object { $_.DriveLetter -match '[A-Z]' } | ForEach-Object { @{ Number = $_.PartitionNumber; Letter = $_.DriveLetter } })
        Label = @($volumes | Where-Object { $_.FileSystemLabel } | ForEach-Object { $_.FileSystemLabel })[0]
        Host = $host_.RootDirectory.FullName; HostTotal = $host_.TotalSize; HostFree = $host_.TotalFreeSpace
    }
}

# The disks worth a restart, by the plan's rules, as DevDrives.Worth judges them: each holds the
# floor unused, and a host's disks between them reach the threshold, the lower one on a host short of space.
function Worth($disks) {
    $over = @($disks | Where-Object { $_.Slack -ge $plan.minDiskBytes })
    foreach ($g in ($over | Group-Object Host)) {
        $d = $g.Group[0]
        $low = $d.HostTotal -gt 0 -and 100.0 * $d.HostFree / $d.HostTotal -lt $plan.lowHostPercent
        $sum = ($g.Group | Measure-Object Slack -Sum).Sum
        if ($sum -ge $(if ($low) { $plan.lowHostWorthBytes } else { $plan.worthBytes })) { $g.Group }
    }
}

# Attaches a disk again and gives its partitions back the letters they had.
function Attach-Again([string]$file, $lettered) {
    if (-not (Get-DiskImage -ImagePath $file).Attached) { Mount-DiskImage -ImagePath $file | Out-Null }
    $number = (Get-DiskImage -ImagePath $file).Number
    foreach ($p in $lettered) {
        $now = Get-Partition -DiskNumber $number -PartitionNumber $p.Number
        if ($now.DriveLetter -ne $p.Letter) { Set-Partition -DiskNumber $number -PartitionNumber $p.Number -NewDriveLetter $p.Letter }
    }
}

# Detaches the disk, compacts its file with diskpart, and attaches it again where it was.
function Compact-Disk($d) {
    $script = Join-Path $here 'diskpart.txt'
    Dismount-DiskImage -ImagePath $d.File | Out-Null
    try {
        Set-Content -LiteralPath $script -Encoding Default -Value @(
            "select vdisk file=`"$($d.File)`"", 'attach vdisk readonly', 'compact vdisk', 'detach vdisk', 'exit')
        $said = & (Join-Path $env:SystemRoot 'System32\diskpart.exe') /s $script
        if ($LASTEXITCODE -ne 0) { throw "diskpart couldn't compact it: $(($said | Where-Object { $_ }) -join ' ')" }
    }
    finally {
        Remove-Item -LiteralPath $script -ErrorAction SilentlyContinue
        Attach-Again $d.File $d.Lettered
    }
}

function Set-Up {
    $settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit (New-TimeSpan -Hours 2)
    $system = New-ScheduledTaskPrincipal -UserId 'S-1-5-18' -LogonType ServiceAccount -RunLevel Highest
    foreach ($job in @(@{ Mode = 'Ready'; Name = $plan.tasks.ready }, @{ Mode = 'Restart'; Name = $plan.tasks.restart })) {
        $action = New-ScheduledTaskAction -Execute $powershell -Argument "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File `"$PSCommandPath`" -Mode $($job.Mode)"
        $t = Task-Parts $job.Name
        if ($job.Mode -eq 'Restart') {
            Register-ScheduledTask @t -Action $action -Trigger (New-ScheduledTaskTrigger -AtStartup) -Principal $system -Settings $settings -Force | Out-Null
        }
        else { Register-ScheduledTask @t -Action $action -Principal $system -Settings $settings -Force | Out-Null }
    }
    Set-Restart ([bool](Read-State).armedUtc)
    # The agent runs as its user and starts "Get ready" itself: the plan's users may read and run it.
    $service = New-Object -ComObject Schedule.Service
    $service.Connect()
    $t = Task-Parts $plan.tasks.ready
    $sddl = 'D:(A;;FA;;;SY)(A;;FA;;;BA)' + (($plan.users | ForEach-Object { "(A;;GRGX;;;$_)" }) -join '')
    $service.GetFolder($t.TaskPath.TrimEnd('\')).GetTask($t.TaskName).SetSecurityDescriptor($sddl, 0)
    Log "set up for $($plan.disks -join ', ')"
}

function Remove-Job {
    foreach ($name in @($plan.tasks.restart, $plan.tasks.ready)) {
        $t = Task-Parts $name
        Unregister-ScheduledTask @t -Confirm:$false -ErrorAction SilentlyContinue
    }
    # state.json and log.txt stay: what it won is still told.
    foreach ($f in @($planFile, $runningFile, (Join-Path $here 'VhdNative.cs'), $PSCommandPath)) {
        Remove-Item -LiteralPath $f -Force -ErrorAction SilentlyContinue
    }
    Log 'removed'
}

function Get-Ready {
    $state = Read-State
    $restart = Task-Parts $plan.tasks.restart
    # A run that ended without settling (the PC went off during it) leaves running.json behind.
    if ((Test-Path -LiteralPath $runningFile) -and (Get-ScheduledTask @restart).State -ne 'Running') {
        Remove-Item -LiteralPath $runningFile -Force
        Log 'a run had stopped midway: settled'
    }
    foreach ($file in $plan.disks) {
        if ((Test-Path -LiteralPath $file) -and -not (Get-DiskImage -ImagePath $file).Attached -and (Auto-Attached $file)) {
            Mount-DiskImage -ImagePath $file | Out-Null
            Log "put back $file"
        }
    }
    $worth = @(Worth @($plan.disks | ForEach-Object { Measure-Disk $_ } | Where-Object { $_ }))
    $now = (Get-Date).ToUniversalTime()
    $due = -not $state.lastRunUtc -or (When $state.lastRunUtc).AddDays($plan.everyDays) -le $now
    if ($worth.Count -gt 0 -and $due) {
        $state.armedUtc = Utc $now
        $state.armedBytes = [long]($worth | Measure-Object Slack -Sum).Sum
        $state.armedFiles = @($worth | ForEach-Object { $_.File })
        Set-Restart $true
        Log "armed for $($state.armedFiles -join ', '): $($state.armedBytes) bytes unused"
    }
    elseif ($worth.Count -eq 0 -and $state.armedUtc) {
        Disarm $state
        Set-Restart $false
        Log 'nothing worth it now: disarmed'
    }
    Save-Json $state $stateFile
}

function Restart-Run {
    $state = Read-State
    if (-not $state.armedUtc) { Set-Restart $false; return }
    $started = (Get-Date).ToUniversalTime()
    Save-Json ([pscustomobject]@{ startedUtc = Utc $started; files = @($state.armedFiles) }) $runningFile
    $disks = @()
    foreach ($file in $state.armedFiles) {
        $t0 = Get-Date
        $d = Measure-Disk $file
        $line = [ordered]@{ file = $file; beforeBytes = 0L; afterBytes = 0L; wonBytes = 0L; seconds = 0.0
            letters = @(); label = ''; outcome = 'waited'; why = "Windows hadn't attached it." }
        if ($d) {
            $line.letters = $d.Letters; $line.label = [string]$d.Label; $line.beforeBytes = $d.Size
            try {
                Compact-Disk $d
                $line.afterBytes = [VhdNative]::SizeOnDisk($file)
                $line.wonBytes = [Math]::Max(0L, $line.beforeBytes - $line.afterBytes)
                $line.outcome = 'done'; $line.why = ''
            }
            catch { $line.outcome = 'failed'; $line.why = $_.Exception.Message; $line.afterBytes = $line.beforeBytes }
        }
        $line.seconds = ((Get-Date) - $t0).TotalSeconds
        $disks += [pscustomobject]$line
        Log "$file $($line.outcome): $($line.wonBytes) bytes won $($line.why)"
    }
    $ended = (Get-Date).ToUniversalTime()
    $won = [long]($disks | Measure-Object wonBytes -Sum).Sum
    $failed = @($disks | Where-Object { $_.outcome -eq 'failed' })
    if (@($disks | Where-Object { $_.outcome -ne 'waited' }).Count -eq 0) {
        $outcome = 'waited'; $why = "Windows hadn't attached the drives yet: it waits for the next restart."
    }
    elseif ($failed.Count -gt 0) {
        $state.tries = [int]$state.tries + 1
        if ($state.tries -lt $plan.maxTries) {
            $outcome = 'stopped'; $why = "$($failed[0].why) It's tried again at the next restart."
        }
        else { $outcome = 'failed'; $why = $failed[0].why; Disarm $state; $state.lastRunUtc = Utc $ended }
    }
    else { $outcome = 'done'; $why = ''; Disarm $state; $state.lastRunUtc = Utc $ended }
    $run = [pscustomobject]@{ startedUtc = Utc $started; endedUtc = Utc $ended; seconds = ($ended - $started).TotalSeconds
        wonBytes = $won; outcome = $outcome; why = $why; disks = $disks }
    # Newest first, the last twenty.
    $state.runs = @(@($run) + @($state.runs) | Select-Object -First 20)
    Save-Json $state $stateFile
    Remove-Item -LiteralPath $runningFile -Force
    if (-not $state.armedUtc) { Set-Restart $false }
    Log "run $outcome`: $won bytes won"
}

try {
    $plan = Read-Json $planFile
    Add-Type -LiteralPath (Join-Path $here 'VhdNative.cs')
    switch ($Mode) {
        'SetUp' { Set-Up }
        'Remove' { Remove-Job }
        'Ready' { Get-Ready }
        'Restart' { Restart-Run }
    }
    exit 0
}
catch {
    Log "failed: $($_.Exception.Message)"
    exit 1
}
