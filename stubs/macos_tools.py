#!/usr/bin/env python3
"""Stand-in for the macOS host tools the launcher runs (not the real programs).

One file, run under the tool's name (stubs/bin holds the links): docker, colima, limactl, open,
security, xattr. They take their arguments as the real tools do and keep their state in files
under $OA_STUB_STATE:
  colima      the VM: running, stopped or broken; stopping it ends every container
  docker      the daemon answers only while colima runs; images come from `docker load` of an
              image tar (manifest.json + config.json + the service files); `docker run` starts the
              image's entrypoint as the container, `stop`/`rm -f` end it
  open        an .app bundle starts Contents/MacOS/<CFBundleExecutable>; any other path is
              noted in opened.log (stands in for Finder)
  security    generic passwords in keychain.json; `-i` reads its commands from standard input
  xattr       succeeds for existing paths (there are no quarantine attributes here)
"""
import json
import os
import re
import shlex
import signal
import subprocess
import sys
import tarfile
import time

STATE = os.environ.get("OA_STUB_STATE", os.path.expanduser("~/.oa-stub-state"))
os.makedirs(STATE, exist_ok=True)


def load(name, default):
    path = os.path.join(STATE, name)
    return json.load(open(path)) if os.path.exists(path) else default


def save(name, value):
    json.dump(value, open(os.path.join(STATE, name), "w"), indent=2)


def fail(message, code=1):
    print(message, file=sys.stderr)
    sys.exit(code)


def alive(pid):
    try:
        with open(f"/proc/{pid}/stat") as f:
            return f.read().split(") ")[1][0] not in "ZX"
    except (OSError, IndexError):
        return False


def kill(pid):
    try:
        os.killpg(pid, signal.SIGTERM)
    except OSError:
        return
    for _ in range(100):
        if not alive(pid):
            return
        time.sleep(0.1)
    try:
        os.killpg(pid, signal.SIGKILL)
    except OSError:
        pass


def colima_state():
    return load("colima.json", {"state": "stopped"})["state"]


def colima(args):
    state = colima_state()
    command = args[0] if args else ""
    if command in ("version", "--version"):
        print("colima version v0.6.8")
    elif command == "status":
        if state != "running":
            fail("colima is not running" if state == "stopped" else "error retrieving current runtime: empty value")
        print("colima is Running\nruntime: docker")
    elif command == "start":
        if state == "broken":
            fail("error starting vm: the VM is in a broken state, run 'colima stop --force' first")
        save("colima.json", {"state": "running"})
        print("colima is Running")
    elif command == "stop":
        if state == "broken" and not ({"-f", "--force"} & set(args)):
            fail("error stopping vm: the VM is in a broken state, use --force")
        containers = load("containers.json", {})
        for container in containers.values():
            kill(container["pid"])
        save("colima.json", {"state": "stopped"})
        print("colima stopped")
    else:
        fail(f"unknown command {command!r} for colima")


def container_status(container):
    age = int(time.time() - container["started"])
    return f"Up {age} seconds" if alive(container["pid"]) else f"Exited (0) {age} seconds ago"


def docker_ps(args):
    everything = "-a" in args or "--all" in args
    name_filter = None
    filters = [v for k, v in zip(args, args[1:]) if k == "--filter"]
    for f in filters:
        if f.startswith("name="):
            name_filter = f[5:]
    fmt = next((v for k, v in zip(args, args[1:]) if k == "--format"), None)
    rows = []
    for name, container in load("containers.json", {}).items():
        running = alive(container["pid"])
        if (running or everything) and (name_filter is None or re.search(name_filter, "/" + name)):
            fields = {"Names": name, "Image": container["image"], "ID": container["id"], "Status": container_status(container)}
            if fmt:
                rows.append(re.sub(r"\{\{\s*\.(\w+)\s*\}\}", lambda m: fields.get(m.group(1), ""), fmt))
            else:
                rows.append(f"{container['id']}   {container['image']}   {fields['Status']}   {name}")
    if not fmt:
        print("CONTAINER ID   IMAGE   STATUS   NAMES")
    for row in rows:
        print(row)


def docker_load(args):
    path = next((v for k, v in zip(args, args[1:]) if k in ("-i", "--input")), None)
    if not path or not os.path.exists(path):
        fail(f"open {path}: no such file or directory")
    with tarfile.open(path) as tar:
        manifest = json.load(tar.extractfile("manifest.json"))[0]
        image_id = re.sub(r"\W", "_", manifest["RepoTags"][0])
        folder = os.path.join(STATE, "images", image_id)
        tar.extractall(folder)
    images = load("images.json", {})
    for tag in manifest["RepoTags"]:
        images[tag] = {"id": image_id, "folder": folder, "config": manifest["Config"]}
        print(f"Loaded image: {tag}")
    save("images.json", images)


def docker_run(args):
    args = list(args)
    name, ports, volumes, detach = None, [], [], False
    while args and args[0].startswith("-"):
        flag = args.pop(0)
        if flag in ("-d", "--detach", "--rm"):
            detach = detach or flag != "--rm"
        elif flag == "--name":
            name = args.pop(0)
        elif flag in ("-p", "--publish"):
            ports.append(args.pop(0))
        elif flag in ("-v", "--volume"):
            volumes.append(args.pop(0))
        elif flag in ("-e", "--env", "--network", "--restart"):
            args.pop(0)
    if not args:
        fail('"docker run" requires at least 1 argument.')
    image = load("images.json", {}).get(args[0])
    if image is None:
        fail(f"Unable to find image '{args[0]}' locally")
    containers = load("containers.json", {})
    if name in containers and alive(containers[name]["pid"]):
        fail(f'Conflict. The container name "/{name}" is already in use.')
    config = json.load(open(os.path.join(image["folder"], image["config"])))["config"]
    env = dict(os.environ, **{k: v for k, v in (e.split("=", 1) for e in config.get("Env", []))})
    for port in ports:
        env["PORT"] = port.split(":")[-2] if ":" in port else port
    for volume in volumes:
        env["DATA_DIR"] = volume.split(":")[0]
    log = open(os.path.join(STATE, f"container-{name}.log"), "a")
    process = subprocess.Popen(config["Entrypoint"] + args[1:], cwd=image["folder"], env=env,
                               stdout=log, stderr=log, start_new_session=True)
    container_id = f"{process.pid:012x}"
    containers[name or container_id] = {"id": container_id, "image": args[0], "pid": process.pid, "started": time.time()}
    save("containers.json", containers)
    print(container_id if detach else "")


def docker(args):
    if args[:1] == ["--version"]:
        print("Docker version 24.0.7, build afdd53b")
        return
    if args[:1] == ["version"]:
        print("24.0.7")
        return
    if colima_state() != "running":
        fail("Cannot connect to the Docker daemon at unix:///var/run/docker.sock. Is the docker daemon running?")
    command, rest = (args[0], args[1:]) if args else ("", [])
    containers = load("containers.json", {})
    if command == "info":
        running = sum(alive(c["pid"]) for c in containers.values())
        print(f"Containers: {len(containers)}\n Running: {running}\nImages: {len(load('images.json', {}))}\nServer Version: 24.0.7")
    elif command == "ps":
        docker_ps(rest)
    elif command == "load":
        docker_load(rest)
    elif command == "run":
        docker_run(rest)
    elif command == "image" and rest[:1] == ["inspect"]:
        images = load("images.json", {})
        missing = [tag for tag in rest[1:] if tag not in images]
        if missing:
            fail(f"Error: No such image: {missing[0]}")
        print(json.dumps([{"Id": images[tag]["id"], "RepoTags": [tag]} for tag in rest[1:]]))
    elif command in ("stop", "rm"):
        names = [a for a in rest if not a.startswith("-")]
        for name in names:
            if name not in containers:
                if command == "stop" or "-f" not in rest:
                    fail(f"Error response from daemon: No such container: {name}")
                continue
            if command == "rm" and alive(containers[name]["pid"]) and "-f" not in rest:
                fail(f"Error response from daemon: cannot remove container \"/{name}\": container is running")
            kill(containers[name]["pid"])
            if command == "rm":
                del containers[name]
            print(name)
        save("containers.json", containers)
    elif command == "inspect":
        missing = [a for a in rest if not a.startswith("-") and a not in containers]
        if missing:
            fail(f"Error: No such object: {missing[0]}")
        if any(r.startswith("--format=") and ".Config.Labels" in r for r in rest):  # the image's version label
            images = load("images.json", {})
            for image in (images[containers[a]["image"]] for a in rest if a in containers):
                config = json.load(open(os.path.join(image["folder"], image["config"])))["config"]
                print(config.get("Labels", {}).get("version", "<no value>"))
        else:
            print(json.dumps([{"Name": "/" + a, "State": {"Running": alive(containers[a]["pid"])}} for a in rest if a in containers]))
    else:
        fail(f"docker: '{command}' is not a docker command.")


def open_path(args):
    paths = [a for a in args if not a.startswith("-")]
    if not paths or not os.path.exists(paths[0]):
        fail(f"The file {paths[0] if paths else ''} does not exist.")
    path = os.path.abspath(paths[0])
    plist = os.path.join(path, "Contents", "Info.plist")
    if path.endswith(".app") and os.path.exists(plist):
        executable = re.search(r"<key>CFBundleExecutable</key>\s*<string>([^<]+)</string>", open(plist).read()).group(1)
        log = open(os.path.join(STATE, "apps.log"), "a")
        subprocess.Popen([os.path.join(path, "Contents", "MacOS", executable)], stdout=log, stderr=log,
                         stdin=subprocess.DEVNULL, start_new_session=True)
    else:
        with open(os.path.join(STATE, "opened.log"), "a") as f:
            f.write(path + "\n")


def security(args):
    if args == ["-i"]:  # interactive mode: one command a line on standard input
        for line in sys.stdin:
            if line.strip():
                security(shlex.split(line))
        return
    command, rest = args[0], args[1:]
    opts = dict(zip(rest, rest[1:]))
    service, account = opts.get("-s"), opts.get("-a")
    keychain = load("keychain.json", {})
    key = f"{service}\u0000{account}"
    if command == "find-generic-password":
        if key not in keychain:
            fail("security: SecKeychainSearchCopyNext: The specified item could not be found in the keychain.", 44)
        print(keychain[key] if "-w" in rest else f'keychain: "login.keychain-db"\n    "svce"<blob>="{service}"')
    elif command == "add-generic-password":
        if key in keychain and "-U" not in rest:
            fail("security: SecKeychainItemCreateFromContent (<default>): The specified item already exists in the keychain.", 45)
        keychain[key] = opts.get("-w", "")
        save("keychain.json", keychain)
    else:
        fail(f"security: unknown command {command}")


def xattr(args):
    paths = [a for a in args if not a.startswith("-") and a != "com.apple.quarantine"]
    for path in paths:
        if not os.path.exists(path):
            fail(f"xattr: No such file: {path}")


def limactl(args):
    if args[:1] in (["--version"], ["-v"]):
        print("limactl version 1.0.0")
    else:
        fail(f"limactl: unknown command {args[:1]}")


if __name__ == "__main__":
    tools = {"docker": docker, "colima": colima, "open": open_path, "security": security, "xattr": xattr, "limactl": limactl}
    tool = os.path.basename(sys.argv[0])
    if tool not in tools:
        fail(f"run this file as one of: {', '.join(tools)}")
    tools[tool](sys.argv[1:])
