#!/usr/bin/env bash
# Testes do instalador: roda o Instalar.exe pelo stand-in do Windows (stubs/), cada caso num HOME novo.
set -u
cd "$(dirname "$0")/.."
dotnet build src/Instalar.csproj -c Release -nologo -v q || exit 1
dotnet build stubs/Windows.csproj -c Release -nologo -v q || exit 1
unset XDG_CONFIG_HOME XDG_DATA_HOME
RAIZ=$PWD
EXE=$RAIZ/src/bin/Release/net48/Instalar.exe
WINDOWS=$RAIZ/stubs/bin/Release/net48/Windows.exe
URL=https://zalvano-store.example/app/popina/
APP="--app=$URL --start-maximized"
passou=0
falhou=0

popina()
{
    xvfb-run -a mono "$WINDOWS" "$@"
}

# O navegador e o cmd.exe rodam à parte: espera até cinco segundos pela condição.
ate()
{
    for i in $(seq 50); do "$@" && return 0; sleep 0.1; done
    return 1
}

instala()
{
    popina "$EXE" /silencioso
    cmp "$EXE" "$P/Popina.exe"
    cmp src/icone.ico "$P/Popina.ico"
    for a in "$HOME/Desktop/Popina.lnk" "$MENU/Popina.lnk"
    do
        grep -qxF "TargetPath=$RAIZ/stubs/bin/Release/net48/navegador" "$a"
        grep -qxF "Arguments=$APP" "$a"
        grep -qxF "IconLocation=$P/Popina.ico,0" "$a"
    done
    tr -d '\n' < "$REG/values.xml" | grep -qF 'name="DisplayName"type="string">Popina<'
    tr -d '\n' < "$REG/values.xml" | grep -qF "name=\"UninstallString\"type=\"string\">&quot;$P/Popina.exe&quot; /desinstalar<"
    [ ! -e "$HOME/navegador.log" ]
}

abre()
{
    popina "$EXE" /abrir
    ate grep -qxF -- "$APP" "$HOME/navegador.log"
    [ "$(wc -l < "$HOME/navegador.log")" = 1 ]
}

abre_sem_navegador()
{
    popina /sem-navegador "$EXE" /abrir
    ate grep -qxF "$URL" "$HOME/navegador.log"
}

desinstala()
{
    popina "$EXE" /silencioso
    popina "$P/Popina.exe" /desinstalar /silencioso
    for f in "$HOME/Desktop/Popina.lnk" "$MENU/Popina.lnk" "$P/Popina.ico" "$REG"
    do
        [ ! -e "$f" ]
    done
    ate [ ! -e "$P" ]
}

# Com os avisos: o último fica aberto mais que os dois segundos do cmd.exe.
desinstala_devagar()
{
    popina "$EXE" /silencioso
    xvfb-run -a sh -c 'mono "$0" "$1" /desinstalar & xdotool search --sync --name Popina >/dev/null; xdotool key Return
        sleep 3; xdotool search --sync --name Popina >/dev/null; xdotool key Return; wait' \
        "$WINDOWS" "$P/Popina.exe"
    [ ! -e "$REG" ]
    ate [ ! -e "$P" ]
}

for caso in instala abre abre_sem_navegador desinstala desinstala_devagar
do
    export HOME=$(mktemp -d)
    P=$HOME/.local/share/ZalvaNo/Popina
    MENU="$HOME/.config/Microsoft/Windows/Start Menu/Programs"
    REG=$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/zalvano-popina
    ( set -e; $caso )
    if [ $? = 0 ]; then passou=$((passou + 1)); else falhou=$((falhou + 1)); echo "FALHOU: $caso"; fi
    rm -rf "$HOME"
done
echo "$passou passed, $falhou failed"
[ $falhou = 0 ]
