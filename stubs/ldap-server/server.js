// Stand-in for an Active Directory domain controller's LDAP service, with just what UnityLdap
// calls: simple bind by DN or sAMAccountName, the root DSE, and search over directory.json.
// Usage: node server.js [port]   (listens on 127.0.0.1, port 10389 by default)
const path = require('path')
const ldap = require('ldapjs')
const directory = require(path.join(__dirname, 'directory.json'))

const port = parseInt(process.argv[2] || '10389', 10)
const norm = (dn) => String(dn).replace(/,\s+/g, ',').toLowerCase()
const anonymous = ldap.parseDN('cn=anonymous')

function findAccount (name) {
  const key = String(name).toLowerCase()
  return directory.entries.find((e) => e.password !== undefined &&
    (norm(e.dn) === norm(name) || String(e.attributes.sAMAccountName).toLowerCase() === key))
}

function inScope (dn, base, scope) {
  if (dn === base) return scope !== 'one'
  if (scope === 'base' || !dn.endsWith(',' + base)) return false
  return scope === 'sub' || !dn.slice(0, -base.length - 1).includes(',')
}

// Attribute names and values are compared without case, as AD does.
function lowered (attributes) {
  const out = {}
  for (const [name, value] of Object.entries(attributes)) {
    out[name.toLowerCase()] = [].concat(value).map((v) => String(v).toLowerCase())
  }
  return out
}

const server = ldap.createServer({ strictDN: false })

server.bind('', (req, res, next) => {
  const account = findAccount(req.dn.toString())
  if (!account || account.password !== req.credentials) {
    req.connection.ldap.bindDN = anonymous
    return next(new ldap.InvalidCredentialsError())
  }
  req.connection.ldap.bindDN = ldap.parseDN(account.dn)
  res.end()
})

server.search('', (req, res, next) => {
  const base = norm(req.dn.toString())
  if (base === '' && req.scope === 'base') {
    res.send({ dn: '', attributes: { namingContexts: directory.base, defaultNamingContext: directory.base } })
    return res.end()
  }
  if (req.connection.ldap.bindDN.equals(anonymous)) {
    return next(new ldap.OperationsError('a successful bind must be completed on the connection'))
  }
  if (!directory.entries.some((e) => norm(e.dn) === base)) {
    return next(new ldap.NoSuchObjectError(req.dn.toString()))
  }
  const filter = ldap.parseFilter(req.filter.toString().toLowerCase())
  for (const entry of directory.entries) {
    const attributes = Object.assign({ distinguishedName: entry.dn }, entry.attributes)
    if (inScope(norm(entry.dn), base, req.scope) && filter.matches(lowered(attributes))) {
      res.send({ dn: entry.dn, attributes })
    }
  }
  res.end()
})

server.listen(port, '127.0.0.1', () => console.log('ldap-server listening on ' + server.url))
