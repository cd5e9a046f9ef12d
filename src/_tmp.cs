namespace FileLinkUI { class PunchState {} }
