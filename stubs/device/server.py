#!/usr/bin/python3
# Stand-in for the on-board devices (R1/R5 routers, CPUs and displays) that the host reaches over SSH, a small SSH
# server on asyncssh (Debian's python3-asyncssh) that stubs/start-services.sh starts on the devices' own loopback
# address. It takes the accounts it is given (user:password, as the host's settings give them to the devices), hands
# every command, SCP among them, to answer.sh beside it (which answers from files and never runs a command), serves
# SFTP inside the sandbox folder only, and accepts TCP connections on the gateway port the maintenance dashboard checks.
import argparse
import asyncio
import os

import asyncssh

HERE = os.path.dirname(os.path.abspath(__file__))


class DeviceServer(asyncssh.SSHServer):
    def __init__(self, accounts):
        self._accounts = accounts

    def begin_auth(self, username):
        return True

    def password_auth_supported(self):
        return True

    def validate_password(self, username, password):
        return username in self._accounts and self._accounts[username] == password


async def pump(reader, write, drain):
    while data := await reader.read(65536):
        write(data)
        await drain()


async def answer(process):
    env = dict(os.environ, SSH_ORIGINAL_COMMAND=process.command or '')
    script = await asyncio.create_subprocess_exec(os.path.join(HERE, 'answer.sh'), env=env, stdin=asyncio.subprocess.PIPE,
                                                  stdout=asyncio.subprocess.PIPE, stderr=asyncio.subprocess.PIPE)

    async def feed():
        while data := await process.stdin.read(65536):
            script.stdin.write(data)
            await script.stdin.drain()
        script.stdin.close()

    feeding = asyncio.ensure_future(feed())
    await asyncio.gather(pump(script.stdout, process.stdout.write, process.stdout.drain),
                         pump(script.stderr, process.stderr.write, process.stderr.drain))
    status = await script.wait()
    feeding.cancel()
    process.exit(status)


async def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--address', required=True)
    parser.add_argument('--ssh-port', type=int, action='append', required=True)
    parser.add_argument('--tcp-port', type=int, action='append', default=[])
    parser.add_argument('--account', action='append', required=True, help='user:password')
    parser.add_argument('--sandbox', required=True)
    parser.add_argument('--host-key', required=True)
    args = parser.parse_args()

    accounts = dict(account.split(':', 1) for account in args.account)
    if not os.path.exists(args.host_key):
        asyncssh.generate_private_key('ssh-ed25519').write_private_key(args.host_key)
    for port in args.ssh_port:
        # reuse_address: the connections a replaced server closed may still wait on its ports (TIME-WAIT)
        await asyncssh.listen(args.address, port, reuse_address=True, server_factory=lambda: DeviceServer(accounts),
                              server_host_keys=[args.host_key], process_factory=answer, encoding=None,
                              sftp_factory=lambda chan: asyncssh.SFTPServer(chan, chroot=args.sandbox.encode()))
    for port in args.tcp_port:
        await asyncio.start_server(lambda reader, writer: writer.close(), args.address, port)
    await asyncio.Event().wait()


if __name__ == '__main__':
    asyncio.run(main())
