# Stand-in for PCSetup's FTP update server (not the real server): serves the
# folder given as its argument on 127.0.0.1, port 21, with the user and the
# password that FtpHelp names. Run it with Debian's /usr/bin/python3, which
# sees python3-pyftpdlib.
import logging
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class Handler(FTPHandler):
    # FtpHelp.ReadByLine takes only 150 (OpeningData) when a transfer starts,
    # where pyftpdlib says 125 if the client opened the data connection first.
    def respond(self, resp, *args, **kwargs):
        if resp.startswith("125 "):
            resp = "150 " + resp[4:]
        FTPHandler.respond(self, resp, *args, **kwargs)

    # FtpHelp.GetFileSize sends SIZE without switching to binary.
    def ftp_SIZE(self, path):
        kind, self._current_type = self._current_type, "i"
        try:
            FTPHandler.ftp_SIZE(self, path)
        finally:
            self._current_type = kind


logging.basicConfig(level=logging.WARNING)
authorizer = DummyAuthorizer()
authorizer.add_user("<FTP_USER>", "<FTP_PASSWORD>", sys.argv[1], perm="elr")
Handler.authorizer = authorizer
FTPServer(("127.0.0.1", 21), Handler).serve_forever()
