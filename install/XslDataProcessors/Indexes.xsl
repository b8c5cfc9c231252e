<?xml version="1.0" encoding="utf-8"?>
<!-- IDRecord -> IDRecord (the record as it is). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/*">
    <Data><xsl:copy-of select="."/></Data>
  </xsl:template>
</xsl:stylesheet>
