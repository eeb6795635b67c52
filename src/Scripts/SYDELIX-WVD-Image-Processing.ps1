# Prepares the temporary imaging VM: generalizes Windows with sysprep and shuts the VM down.
param(
    [string]$Mode = "Generalize",
    [string]$StrongGeneralize = "0",
    [string]$AltAvdAgentDownloadUrl64 = "",
    [string]$AltAvdBootloaderDownloadUrl64 = ""
)
if ($Mode -ne "Generalize") { exit 1 }
if ($StrongGeneralize -eq "1") {
    # strong generalization: remove the AVD agent and its registration, so the image registers anew
    Get-Package -Name "Remote Desktop*Agent*" -ErrorAction SilentlyContinue | Uninstall-Package -Force -ErrorAction SilentlyContinue
    Remove-Item -Path "HKLM:\SOFTWARE\Microsoft\RDInfraAgent" -Recurse -Force -ErrorAction SilentlyContinue
}
Write-Output "Generalizing the VM with sysprep"
Start-Process -FilePath "$env:windir\System32\Sysprep\sysprep.exe" -ArgumentList "/generalize /oobe /quiet /mode:vm /quit" -Wait
Write-Output "Sysprep done, shutting down"
Stop-Computer -Force
